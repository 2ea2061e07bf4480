/*
 * Runs each hub job as its own process (enroll, status, update, serve and the MCP tools) and
 * checks what it prints or answers. All tests share one fixture: one central process, one enrolled
 * home and one MCP client. Tests run one at a time, but central state is in memory for the whole
 * run, so issues and exclusions a test creates or changes stay for the tests after it. One-shot
 * modes return their printed JSON through RunAsync or EnrollAsync. Serve tests reach a fresh hub
 * port over HTTP. MCP tests use the fixture's stdio client or a second one.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace Alnorel.QMonitor.Hub.Tests;

/// <summary>One test a job, each through the hub program against the central stand-in.</summary>
[Collection("hub")]
public class JobTests(HubFixture hub)
{
    /// <summary>
    /// Invalid JSON throws here, which fails the test.
    /// </summary>
    private static JsonElement Parse(string json) => JsonSerializer.Deserialize<JsonElement>(json);

    /// <summary>
    /// A null value stays in as an explicit argument, and a repeated name throws from ToDictionary.
    /// </summary>
    private static Dictionary<string, object?> Args(params (string Name, object? Value)[] values) =>
        values.ToDictionary(v => v.Name, v => v.Value);

    [Fact]
    public async Task Enroll_saves_the_approved_credential_and_fails_on_a_refused_code()
    {
        // The fixture enrolled hub.Home before any test, and the hub's XDG_CONFIG_HOME there is
        // the config folder, so the saved credential must be at this path.
        Assert.True(File.Exists(Path.Combine(hub.Home, "config", "qmonitorhub", "credential.enc")));

        // In a fresh home whose code the portal refuses, the hub must exit with 1 and report the
        // code as expired or used.
        var (exitCode, outcome) = await hub.EnrollAsync(hub.NewHome(), approve: false);
        Assert.Equal(1, exitCode);
        Assert.Contains("expired or was already used", outcome.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Status_shows_hub_and_user_or_reports_not_enrolled()
    {
        var (exitCode, outcome) = await hub.RunAsync(hub.Home, "status");
        Assert.Equal(0, exitCode);
        Assert.Equal("ana@acme.test", outcome.GetProperty("userEmail").GetString());
        Assert.Equal(outcome.GetProperty("hubName").GetString(), outcome.GetProperty("me").GetProperty("hubName").GetString());

        (exitCode, outcome) = await hub.RunAsync(hub.NewHome(), "status");
        // A new home holds no credential, so status exits with 1 and reports enrolled as false.
        Assert.Equal(1, exitCode);
        Assert.False(outcome.GetProperty("enrolled").GetBoolean());
    }

    [Fact]
    public async Task Update_reports_current_and_latest_version()
    {
        var (exitCode, outcome) = await hub.RunAsync(hub.NewHome(), "update");
        Assert.Equal(0, exitCode);
        Assert.Equal("1.0.0", outcome.GetProperty("current").GetString());
        Assert.Equal("1.1.0", outcome.GetProperty("latest").GetString());
        Assert.True(outcome.GetProperty("updateAvailable").GetBoolean());
    }

    [Fact]
    public async Task Serve_relays_the_metrics_routes()
    {
        var client = await hub.ServeAsync(hub.Home);
        Assert.Equal("ana@acme.test", Parse(await client.GetStringAsync("/status")).GetProperty("userEmail").GetString());
        Assert.Equal(3, Parse(await client.GetStringAsync("/metrics/catalog?organization=Acme")).GetArrayLength());
        // Globex is readable too because the fixture's user belongs to both organizations.
        Assert.Contains("GLX-SQL1", await client.GetStringAsync("/metrics/instances?organization=Globex"));

        // Only SRV02 rows may come back, in one-day buckets, and the unknown parameter must not
        // make the call fail, since GetStringAsync throws on an error status.
        var rows = Parse(await client.GetStringAsync(
            "/metrics/sqlserver_cpu?organization=Acme&filter.sql_instance=SRV02&interval=86400&unknown=1"));
        Assert.All(rows.EnumerateArray(), r => Assert.Equal("SRV02", r.GetProperty("sql_instance").GetString()));
        Assert.NotEqual(0, rows.GetArrayLength());
        // Paging: limit=1 gives the newest event, and before set to its time must give an older
        // one.
        const string events = "/metrics/sqlserver_events?organization=Acme&limit=1";
        var newest = Parse(await client.GetStringAsync(events))[0].GetProperty("time").GetString();
        var older = Parse(await client.GetStringAsync(events + "&before=" + newest))[0].GetProperty("time").GetString();
        // Ordinal comparison matches time order only while both strings share one fixed-width UTC
        // layout.
        Assert.True(string.CompareOrdinal(older, newest) < 0);

        Assert.Equal("""[{"counter":"Batch Requests/sec"},{"counter":"Page life expectancy"}]""",
            await client.GetStringAsync("/metrics/sqlserver_performance/tags/counter?organization=Acme"));
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/metrics/no_such_measurement?organization=Acme")).StatusCode);
    }

    [Fact]
    public async Task Serve_relays_the_reporting_routes()
    {
        var client = await hub.ServeAsync(hub.Home);
        var byPredicate = Parse(await client.GetStringAsync("/issues/by-predicate?instance=SRV01"));
        Assert.Contains(byPredicate.EnumerateArray(), r => r.GetProperty("predicate").GetString() == "Deadlocks");
        Assert.DoesNotContain(byPredicate.EnumerateArray(), r => r.GetProperty("predicate").GetString() == "LogGrowth");

        // With no instance filter, the tags of open issues are counted across every organization
        // the key reads.
        Assert.Contains("\"tag\":\"locking\"", await client.GetStringAsync("/issues/by-tag"));

        var from = DateTime.UtcNow.AddDays(-2).ToString("yyyy-MM-dd");
        var trend = Parse(await client.GetStringAsync($"/issues/daily-trend?from={from}"));
        Assert.Equal(3, trend.GetArrayLength());
        Assert.Equal(from, trend[0].GetProperty("date").GetString());

        var instances = Parse(await client.GetStringAsync("/instances/status"));
        Assert.Contains(instances.EnumerateArray(), i => i.GetProperty("status").GetString() == "Offline");
        // Reporting instances span both organizations: five in all, at least one Offline.
        Assert.Equal(5, instances.GetArrayLength());
    }

    [Fact]
    public async Task Serve_refuses_browsers_bad_names_unenrolled_hubs_and_floods()
    {
        // This serve runs in a fresh home, so it is not enrolled; the Origin and name checks below
        // must still refuse first.
        var client = await hub.ServeAsync(hub.NewHome());
        // A request with an Origin header, as a browser sends, is refused with 403.
        using (var request = new HttpRequestMessage(HttpMethod.Get, "/status") { Headers = { { "Origin", "http://example.test" } } })
            Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(request)).StatusCode);

        // The name a%3Fb decodes to a?b; it gets 400 even though the hub is not enrolled.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/metrics/a%3Fb")).StatusCode);
        var notEnrolled = await client.GetAsync("/status");
        // Routes that need the central service answer 503 with a not-enrolled message.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, notEnrolled.StatusCode);
        Assert.Contains("not enrolled", await notEnrolled.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/issues/new")).StatusCode);

        // The readiness probe and the three calls above used four of the 120 permits of the minute.
        for (var i = 0; i < 116; i++)
            Assert.NotEqual(HttpStatusCode.TooManyRequests, (await client.GetAsync("/metrics/a%3Fb")).StatusCode);
        // The next call is the first over the minute's 120 permits and must get 429.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.GetAsync("/metrics/a%3Fb")).StatusCode);
    }

    [Fact]
    public async Task Mcp_lists_organizations_metrics_and_instances()
    {
        // The count changes whenever a tool is added or removed.
        Assert.Equal(20, (await hub.Mcp.ListToolsAsync()).Count);
        Assert.Equal(["Acme", "Globex"], Parse(await hub.CallAsync("list_organizations")).EnumerateArray().Select(o => o.GetProperty("name").GetString()));

        var metrics = Parse(await hub.CallAsync("list_metrics", Args(("organization", "Acme"))));
        var performance = metrics.EnumerateArray().Single(m => m.GetProperty("measurement").GetString() == "sqlserver_performance");
        // The counters must match the tag values the serve test reads from the tags route.
        Assert.Equal(["Batch Requests/sec", "Page life expectancy"], performance.GetProperty("availableCounters").EnumerateArray().Select(c => c.GetString()));

        Assert.Contains("SRV03:REPORTING", await hub.CallAsync("list_instances", Args(("organization", "Acme"))));
        // A missing organization comes back as error text, not as a failed call; CallAsync only
        // joins the text blocks.
        Assert.Contains("organization is required", await hub.CallAsync("list_instances"));
    }

    [Fact]
    public async Task Mcp_gets_and_compares_metrics()
    {
        var to = DateTime.UtcNow;
        // Takes the max of sqlserver_process_cpu per instance in one 86400-second bucket;
        // SRV01|SRV02 selects both instances, and rows group by sql_instance, with SRV01's 92
        // before SRV02's 20.
        var aggregated = Parse(await hub.CallAsync("get_metric", Args(("measurement", "sqlserver_cpu"), ("from", to.AddDays(-1)), ("to", to),
            ("aggregation", "max"), ("interval", 86400), ("filters", "sql_instance=SRV01|SRV02"), ("organization", "Acme"))));
        Assert.Equal(86400, aggregated.GetProperty("interval_seconds").GetInt32());
        Assert.Equal(["sql_instance"], aggregated.GetProperty("group_by").EnumerateArray().Select(t => t.GetString()));
        Assert.Equal([92.0, 20.0], aggregated.GetProperty("rows").EnumerateArray().Select(r => r.GetProperty("sqlserver_process_cpu").GetDouble()));

        // Pages through events with a duration of 1000 or more, two per page; the first page is
        // truncated and gives next_before for the second.
        var page = Parse(await hub.CallAsync("get_metric", Args(("measurement", "sqlserver_events"), ("from", to.AddDays(-1)), ("to", to),
            ("filters", "duration>=1000"), ("limit", 2), ("organization", "Acme"))));
        Assert.Equal("rows", page.GetProperty("kind").GetString());
        Assert.True(page.GetProperty("truncated").GetBoolean());
        var next = Parse(await hub.CallAsync("get_metric", Args(("measurement", "sqlserver_events"), ("from", to.AddDays(-1)), ("to", to),
            ("filters", "duration>=1000"), ("limit", 2), ("before", page.GetProperty("next_before").GetString()), ("organization", "Acme"))));
        // Skipping the first page's first row leaves 2400, then 1200 and 3100 from the second
        // page, which is not truncated, so four events match.
        Assert.Equal([2400, 1200, 3100], page.GetProperty("rows").EnumerateArray().Skip(1).Concat(next.GetProperty("rows").EnumerateArray())
            .Select(r => r.GetProperty("duration").GetInt32()));
        Assert.False(next.GetProperty("truncated").GetBoolean());

        // Counts durations over the last two hours: current 3 against baseline 1 gives
        // change_percent (3 − 1) / 1 × 100 = 200.
        var compared = Parse(await hub.CallAsync("compare_metric", Args(("measurement", "sqlserver_events"), ("from", to.AddHours(-2)), ("to", to),
            ("aggregation", "count"), ("fields", "duration"), ("organization", "Acme"))));
        var duration = compared.GetProperty("rows")[0].GetProperty("duration");
        Assert.Equal(3, duration.GetProperty("current").GetDouble());
        Assert.Equal(1, duration.GetProperty("baseline").GetDouble());
        Assert.Equal(200, duration.GetProperty("change_percent").GetDouble());
    }

    [Fact]
    public async Task Mcp_lists_instance_status_and_issue_stats()
    {
        Assert.Equal(5, Parse(await hub.CallAsync("list_instance_status")).GetArrayLength());
        var stats = Parse(await hub.CallAsync("list_issue_stats", Args(("instance", "GLX-SQL1"))));
        // GLX-SQL1 issues belong to Globex, so the first predicate group names it.
        Assert.Equal("Globex", stats.GetProperty("byPredicate")[0].GetProperty("organization").GetString());
        Assert.Equal(30, stats.GetProperty("dailyTrend").GetArrayLength());
    }

    [Fact]
    public async Task Mcp_reads_issues_rules_and_databases()
    {
        var open = Parse(await hub.CallAsync("list_open_issues", Args(("serverName", "SRV02"))));
        Assert.All(open.EnumerateArray(), i => Assert.Equal("SRV02", i.GetProperty("server").GetString()));

        // For a known issue id, the answer must include an expression field.
        Assert.Contains("\"expression\"", await hub.CallAsync("get_issue", Args(("issueId", "8f6c2a1e-1d2b-4c3a-9e4f-5a6b7c8d9e02"), ("organization", "Acme"))));
        // A value that is not a GUID gives error text instead of a lookup.
        Assert.Contains("issueId must be a GUID", await hub.CallAsync("get_issue", Args(("issueId", "42"))));

        // databaseName is sent as an explicit null; HighCpu on SRV01 must come back as recurring.
        var context = Parse(await hub.CallAsync("get_issue_context", Args(("serverName", "SRV01"), ("databaseName", null),
            ("predicateName", "HighCpu"), ("organization", "Acme"))));
        Assert.True(context.GetProperty("recurring").GetBoolean());

        Assert.DoesNotContain("OldStats", await hub.CallAsync("list_active_alerts", Args(("organization", "Acme"))));
        Assert.Contains("Ledger", await hub.CallAsync("list_databases", Args(("organization", "Globex"))));
    }

    [Fact]
    public async Task Mcp_creates_closes_and_reopens_an_issue()
    {
        // Severity is given in lower case and must come back as High.
        var created = Parse(await hub.CallAsync("create_issue", Args(("title", "Disk almost full"), ("serverName", "GLX-SQL1"),
            ("databaseName", "Ledger"), ("severity", "high"), ("tags", new[] { "storage" }), ("organization", "Globex"))));
        var id = created.GetProperty("issue_id").GetString();
        Assert.Equal("High", created.GetProperty("severity").GetString());
        Assert.Contains(id!, await hub.CallAsync("list_open_issues", Args(("organization", "Globex"))));

        // Closing removes the issue from the open list, a second close reports it is already
        // closed, and reopening brings it back.
        await hub.CallAsync("close_issue", Args(("issueId", id), ("notes", "Cleaned"), ("organization", "Globex")));
        Assert.DoesNotContain(id!, await hub.CallAsync("list_open_issues", Args(("organization", "Globex"))));
        Assert.Contains("already closed", await hub.CallAsync("close_issue", Args(("issueId", id), ("organization", "Globex"))));

        await hub.CallAsync("reopen_issue", Args(("issueId", id), ("organization", "Globex")));
        Assert.Contains(id!, await hub.CallAsync("list_open_issues", Args(("organization", "Globex"))));
    }

    [Fact]
    public async Task Mcp_excludes_an_issue_and_removes_the_exclusion()
    {
        // With byDatabase false, the exclusion keeps the issue's server and leaves database null;
        // closeIssues true closes that issue, which is listed in closed_issues.
        var excluded = Parse(await hub.CallAsync("exclude_issue", Args(("issueId", "8f6c2a1e-1d2b-4c3a-9e4f-5a6b7c8d9e03"),
            ("byDatabase", false), ("closeIssues", true), ("organization", "Acme"))));
        var exclusion = excluded.GetProperty("exclusion");
        Assert.Equal("SRV02", exclusion.GetProperty("server").GetString());
        Assert.Equal(JsonValueKind.Null, exclusion.GetProperty("database").ValueKind);
        Assert.Equal(["8f6c2a1e-1d2b-4c3a-9e4f-5a6b7c8d9e03"], excluded.GetProperty("closed_issues").EnumerateArray().Select(i => i.GetString()));

        var id = exclusion.GetProperty("exclusion_id").GetString()!;
        Assert.Contains(id, await hub.CallAsync("list_exclusions", Args(("organization", "Acme"))));
        await hub.CallAsync("remove_exclusion", Args(("exclusionId", id), ("organization", "Acme")));
        Assert.DoesNotContain(id, await hub.CallAsync("list_exclusions", Args(("organization", "Acme"))));
    }

    [Fact]
    public async Task New_issues_are_those_opened_after_the_baseline_until_acknowledged()
    {
        // A second MCP process on the same home; its first list_new_issues sets its baseline, so
        // nothing is new yet.
        await using var mcp = await hub.McpAsync(hub.Home);
        Assert.Equal(0, Parse(await hub.CallAsync(mcp, "list_new_issues")).GetProperty("newIssues").GetArrayLength());

        // The issue is created through the fixture's client, yet the second process must still see
        // it as new, since it opened after that baseline.
        var id = Parse(await hub.CallAsync("create_issue", Args(("title", "Watch me"), ("organization", "Acme")))).GetProperty("issue_id").GetString();
        var queued = Parse(await hub.CallAsync(mcp, "list_new_issues")).GetProperty("newIssues");
        Assert.Equal([id], queued.EnumerateArray().Select(i => i.GetProperty("issue_id").GetString()));

        // A list that holds a value that is not a GUID is refused with a format message;
        // acknowledging the id on its own then empties the queue.
        Assert.Contains("comma-separated GUIDs", await hub.CallAsync(mcp, "acknowledge_issues", Args(("issueIds", id + ",nope"))));
        Assert.Contains(id!, await hub.CallAsync(mcp, "acknowledge_issues", Args(("issueIds", id))));
        Assert.Equal(0, Parse(await hub.CallAsync(mcp, "list_new_issues")).GetProperty("newIssues").GetArrayLength());

        // serve keeps its own watcher: its first poll is its own baseline.
        var client = await hub.ServeAsync(hub.Home);
        Assert.Equal(0, Parse(await client.GetStringAsync("/issues/new")).GetProperty("newIssues").GetArrayLength());
    }

    [Fact]
    public async Task A_key_near_expiry_is_rotated_and_a_revoked_one_ends_in_not_enrolled()
    {
        var home = hub.NewHome();
        Assert.Equal(0, (await hub.EnrollAsync(home, approve: true, user: "li@globex.test")).ExitCode);
        var store = new HomeCredentialStore(home);
        var old = store.Load()!;
        // Moves the saved expiry to two hours from now, which the hub must treat as near expiry.
        store.Save(old with { ExpiresAt = DateTime.UtcNow.AddHours(2) });

        var (exitCode, outcome) = await hub.RunAsync(home, "status");
        Assert.Equal(0, exitCode);
        var rotated = store.Load()!;
        Assert.NotEqual(old.ApiKey, rotated.ApiKey);
        Assert.True(rotated.ExpiresAt > DateTime.UtcNow.AddDays(6));
        using var request = new HttpRequestMessage(HttpMethod.Get, "api/v1/hub/me") { Headers = { { "X-Api-Key", old.ApiKey } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await hub.Central.SendAsync(request)).StatusCode);

        (await hub.Central.DeleteAsync("portal/keys/" + rotated.ApiKey)).EnsureSuccessStatusCode();
        store.Save(rotated with { ExpiresAt = DateTime.UtcNow.AddHours(2) });
        (exitCode, outcome) = await hub.RunAsync(home, "status");
        Assert.Equal(1, exitCode);
        Assert.Contains("revoked", outcome.GetProperty("error").GetString());
    }
}
