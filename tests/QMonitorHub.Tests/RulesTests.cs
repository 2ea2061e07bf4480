/*
 * Exercises hub rules that need no central server: metric argument checks, joining two result
 * periods, query-string building, the local-only request filter and the encrypted credential file.
 * A single shared HubMcpTools is built over a CentralClient whose credential store points at an
 * empty temporary home, so any call that passes validation stops at the missing credential. The
 * credential test instead uses its own temporary home and removes it afterwards.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Alnorel.QMonitor.Hub.Tests;

/// <summary>The rules that the jobs rest on, without the central.</summary>
public class RulesTests
{
    private static readonly HubMcpTools Tools = NewTools();

    private static HubMcpTools NewTools()
    {
        // A fresh GUID directory guarantees no saved credential, which is what makes valid metric
        // calls end in "not enrolled".
        var central = new CentralClient(new HubOptions(), new HomeCredentialStore(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())), NullLogger<CentralClient>.Instance);
        return new HubMcpTools(central, new IssueWatcher(central, new HubOptions(), NullLogger<IssueWatcher>.Instance), NullLogger<HubMcpTools>.Instance);
    }

    /// <summary>
    /// 401 days exceeds the 400-day limit, -1 day puts 'to' before 'from', "duration 5" has no
    /// operator, and x=1;x=2 names the same filter twice.
    /// </summary>
    [Theory]
    [InlineData("a/b", 1, null, "Invalid measurement name.")]
    [InlineData("cpu", 401, null, "the range at most 400 days")]
    [InlineData("cpu", -1, null, "'to' must be after 'from'")]
    [InlineData("cpu", 1, "duration 5", "Invalid filter 'duration 5'")]
    [InlineData("cpu", 1, "x=1;x=2", "Filter 'x=' is repeated")]
    public async Task Get_metric_refuses_bad_names_ranges_and_filters(string measurement, int days, string? filters, string error)
    {
        var from = new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc);
        var result = await Tools.GetMetricAsync(measurement, from, from.AddDays(days), filters: filters);
        Assert.Contains(error, JsonSerializer.Deserialize<JsonElement>(result).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Get_metric_accepts_exactly_400_days_and_a_range_filter()
    {
        var from = new DateTime(2026, 10, 1, 0, 0, 0, DateTimeKind.Utc);
        // Valid input gets past the checks to the credential, which this hub lacks.
        var result = await Tools.GetMetricAsync("cpu", from, from.AddDays(400), filters: "duration>1;duration<5");
        // This reaches the credential step, so exactly 400 days is inside the limit. It also shows
        // that a lower and an upper bound on one field are accepted, unlike the repeated x= case.
        Assert.Contains("not enrolled", result);
    }

    private static JsonObject Period(string to, params JsonObject[] rows) => new()
    {
        ["organization"] = "Acme",
        ["kind"] = "series",
        ["time_range"] = new JsonObject { ["from"] = "2026-10-20T08:00:00Z", ["to"] = to },
        ["group_by"] = new JsonArray("sql_instance"),
        ["rows"] = new JsonArray(rows),
    };

    private static JsonObject Row(string instance, double? cpu, string time = "2026-10-20T08:00:00Z") =>
        new() { ["time"] = time, ["organization"] = "Acme", ["sql_instance"] = instance, ["cpu"] = cpu };

    [Fact]
    public void Compare_joins_periods_by_tags_and_computes_change()
    {
        // A: 150 against 100 gives change 50 and 50%. B: 50 against -100 gives change 150, and the
        // expected 150% means the baseline's absolute value is the divisor. C: 5 against 0 gives
        // change 5 but no percent. D exists only in the current period, with a time equal to its
        // end, and E exists only in the baseline.
        var current = Period("2026-10-20T10:00:00Z", Row("A", 150), Row("B", 50), Row("C", 5), Row("D", 7, "2026-10-20T10:00:00Z"));
        const string earlier = "2026-10-20T06:00:00Z";
        var baseline = Period("2026-10-20T08:00:00Z", Row("A", 100, earlier), Row("B", -100, earlier), Row("C", 0, earlier), Row("E", 3, earlier));

        var rows = HubMcpTools.Compare("cpu", current, baseline)["rows"]!.AsArray();

        // Rows are matched on the group_by tag, and D does not appear in the output.
        Assert.Equal(["A", "B", "C", "E"], rows.Select(r => r!["sql_instance"]!.GetValue<string>()));
        Assert.Equal("""{"current":150,"baseline":100,"change":50,"change_percent":50}""", rows[0]!["cpu"]!.ToJsonString());
        Assert.Equal(150.0, rows[1]!["cpu"]!["change_percent"]!.GetValue<double>());
        Assert.Null(rows[2]!["cpu"]!["change_percent"]);
        Assert.Equal(5.0, rows[2]!["cpu"]!["change"]!.GetValue<double>());
        // E has no current value, so no change is given.
        Assert.Null(rows[3]!["cpu"]!["change"]);
        // The joined row carries no time, since rows from different periods are paired by tags
        // alone.
        Assert.Null(rows[0]!["time"]);
    }

    [Fact]
    public void Query_string_drops_empty_values_and_keeps_the_order()
    {
        var query = new Dictionary<string, string> { ["to"] = "5", ["from"] = "", ["filter.name"] = "a b,c&d" };
        // The empty "from" is dropped, insertion order is kept, and the space, comma and ampersand
        // are percent-encoded.
        Assert.Equal("?to=5&filter.name=a%20b%2Cc%26d", LocalHttpApi.QueryString(query));
        // When every value is empty, the result is an empty string with no leading question mark.
        Assert.Equal("", LocalHttpApi.QueryString(new Dictionary<string, string> { ["from"] = "" }));
    }

    /// <summary>
    /// The host must be loopback, any Origin header fails, and Sec-Fetch-Site may only be absent,
    /// none or same-origin.
    /// </summary>
    [Theory]
    [InlineData("localhost", null, null, true)]
    [InlineData("[::1]", null, "none", true)]
    [InlineData("127.0.0.1", null, "same-origin", true)]
    [InlineData("127.0.0.1", null, "same-site", false)]
    [InlineData("127.0.0.1", null, "cross-site", false)]
    [InlineData("localhost", "http://localhost", null, false)]
    [InlineData("example.test", null, null, false)]
    public void Only_local_non_browser_requests_pass(string host, string? origin, string? fetchSite, bool local)
    {
        var request = new DefaultHttpContext().Request;
        request.Host = new HostString(host, 5090);
        if (origin is not null)
            request.Headers.Origin = origin;
        if (fetchSite is not null)
            request.Headers["Sec-Fetch-Site"] = fetchSite;
        Assert.Equal(local, LocalHttpApi.IsLocalRequest(request));
    }

    [Fact]
    public void Credential_file_round_trips_and_a_damaged_one_reads_as_not_enrolled()
    {
        var home = Directory.CreateTempSubdirectory("qmonitorhub-store").FullName;
        try
        {
            var store = new HomeCredentialStore(home);
            // A home with no file loads as null rather than throwing.
            Assert.Null(store.Load());
            var credential = new HubCredential("client", "key", "ana@acme.test", "hub", new DateTime(2027, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            store.Save(credential);
            Assert.Equal(credential, store.Load());

            var file = Path.Combine(home, "config", "qmonitorhub", "credential.enc");
            // The saved file is readable and writable by its owner only.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
            var bytes = File.ReadAllBytes(file);
            // Flipping one bit of the last byte is enough to make Load return null instead of a
            // corrupted credential.
            bytes[^1] ^= 1;
            File.WriteAllBytes(file, bytes);
            Assert.Null(store.Load());

            store.Delete();
            Assert.False(File.Exists(file));
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }
}
