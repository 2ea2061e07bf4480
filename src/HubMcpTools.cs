/*
 * Serves QMonitor data to MCP clients as tools, each a public method that forwards to the backend
 * through CentralClient. Most tools either call a named central tool with an argument dictionary
 * (Central) or issue a plain HTTP GET (GetAsync). The metric tools first validate the measurement
 * and range (CheckRange) and build a query (MetricQuery, AddFilters). FetchMetricAsync then turns
 * the raw row array and response headers into one result object, and compare_metric joins two such
 * results with Compare. Every backend call passes through Run, which tags the request with the
 * tool's snake_case name and turns the expected failures into a JSON error object through Error.
 * The new-issue queue lives in IssueWatcher and is read with PollAsync and emptied with
 * AcknowledgeAsync.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace Alnorel.QMonitor.Hub;

/// <summary>
/// Tool container built from three injected services: central carries every backend request, issues
/// holds the new-issue queue, and logger records each error result produced by Error.
/// </summary>
[McpServerToolType]
public class HubMcpTools(CentralClient central, IssueWatcher issues, ILogger<HubMcpTools> logger)
{
    /// <summary>
    /// Guidance text for the model as a whole, as opposed to the per-tool Description attributes;
    /// being public and const, it can be read by code outside this class.
    /// </summary>
    public const string Instructions =
        "QMonitor monitors SQL Server instances (on-premises, Azure SQL, Amazon RDS). These tools read data only " +
        "for organizations that have enabled Hub MCP access; opted-out organizations are hidden and must not be " +
        "queried: metrics returned in buckets of at least 60 " +
        "seconds (InfluxDB), monitored instances and their status, and issues raised by monitoring rules " +
        "(predicates). Method: 1) pick the organization (list_organizations) and the instance " +
        "(list_instance_status or list_instances); 2) fix the time range of the problem; 3) compare with a " +
        "normal period (compare_metric, default the previous period of the same length); 4) drill down: CPU, " +
        "memory, I/O, waits, blocking, queries (sqlserver_requests, query statistics), then events and job runs; " +
        "5) separate facts read from the data from hypotheses, and say which data would confirm them. Rules: call " +
        "list_metrics before get_metric and use only its measurements, fields and tags. " +
        "'series' are aggregated over time buckets, 'rows' are raw records newest first. *_hist measurements are " +
        "downsampled history for capacity planning: use them for long ranges only. Missing data is not zero: no " +
        "rows can mean no collection (instance offline, agent stopped). Low usage does not mean healthy. Check " +
        "units in list_metrics before comparing values. Nothing is executed on the servers: propose fixes, the " +
        "user decides. " +
        "create_issue, close_issue, reopen_issue, exclude_issue and remove_exclusion change QMonitor data: call " +
        "them only when the user asks.";

    /// <summary>
    /// Hub-side ceiling on any requested range, checked by CheckRange; a tighter per-measurement
    /// maximum listed by list_metrics is not checked here.
    /// </summary>
    private const int MaxRangeDays = 400;
    /// <summary>
    /// Measurement names must be 1 to 128 letters, digits, '_', '.' or '-'. The name is
    /// interpolated into a URL path, so values such as "a/b" or "x?y" are rejected, while
    /// "sqlserver_performance" passes.
    /// </summary>
    private static readonly Regex Name = new(@"^[A-Za-z0-9_.\-]{1,128}$", RegexOptions.Compiled);
    /// <summary>
    /// Response headers requested by FetchMetricAsync, which reads each of them by name through its
    /// local Header function to build the result object.
    /// </summary>
    private static readonly string[] MetricHeaders =
        ["X-Next-To", "X-Metric-Kind", "X-Interval-Seconds", "X-Aggregation", "X-Aggregated", "X-Group-By"];

    /// <summary>
    /// Group 1 is the field or tag name, group 2 the operator and group 3 the value from its first
    /// non-space character. The two-character operators come first in the alternation, so
    /// "duration&gt;=1000" reads as "&gt;=" with value "1000" rather than "&gt;" with value
    /// "=1000".
    /// </summary>
    private static readonly Regex FilterSyntax = new(@"^([A-Za-z0-9_.\-]+)\s*(!=|>=|<=|=|>|<|~)\s*(\S.*)$");

    // Wire names of the comparison operators
    private static readonly Dictionary<string, string> FilterOperators = new()
        { ["="] = "", ["!="] = ".ne", ["~"] = ".contains", [">"] = ".gt", [">="] = ".gte", ["<"] = ".lt", ["<="] = ".lte" };

    /// <summary>
    /// Forwards to the central tool with an empty argument dictionary; the organizations it returns
    /// are the ones later passed as organization to the other tools.
    /// </summary>
    [McpServerTool(Name = "list_organizations", Title = "List organizations", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Organizations this hub can read (those of the QMonitor user that approved it and " +
        "that have enabled Hub MCP access). Metrics, instances and single issues belong to one " +
        "organization: pass it to the other tools when there is more than one. Call it first.")]
    public Task<string> ListOrganizationsAsync(CancellationToken ct = default) =>
        Central("hub_list_organizations", new Dictionary<string, object?>(), ct);

    /// <summary>
    /// Reads the catalog, then adds to each sqlserver_performance* entry the sorted list of counter
    /// values it actually holds, so the model can pick a counter filter that exists.
    /// </summary>
    [McpServerTool(Name = "list_metrics", Title = "List metrics", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Lists every QMonitor metric (measurement) available, the data behind the portal dashboards: " +
        "description, kind ('series' = aggregated time series, 'rows' = raw rows such as events, statements, job " +
        "runs, backups), fields, tags and maximum range. For sqlserver_performance and " +
        "sqlserver_performance_hist it also lists the performance counter names actually available in each " +
        "measurement. For 'rows', fieldTypes gives the type of each field: text fields accept =, != and ~ filters, " +
        "numeric ones also >, >=, <, <= and aggregations other than count. units gives the unit of the fields " +
        "where it is known " +
        "(ms, bytes, KB, %, minutes, 8 KB pages); fields without a unit are counts, states or values whose unit is " +
        "not certain. Call it before get_metric.")]
    public Task<string> ListMetricsAsync(
        [Description("Organization (from list_organizations); optional when the hub " +
            "reads a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            // The same organization query string is appended to the catalog path and to every
            // counter path below, so all requests target one organization.
            var org = Org(organization);
            // Any status from 300 up is reported as an error that carries the response body, so
            // the model sees the backend's own message.
            var (status, body) = await central.GetAsync("api/v1/metrics/catalog" + org, ct, refreshKey: true);
            if ((int)status >= 300)
            {
                return Error($"QMonitor returned HTTP {(int)status}: {body}");
            }

            // Invalid JSON throws a JsonException that Run turns into an error result; valid JSON
            // that is not an array, such as an object, gets this more specific message.
            if (JsonNode.Parse(body) is not JsonArray metrics)
            {
                return Error("QMonitor returned an invalid metrics catalog.");
            }

            // Adds the counter values of the sqlserver_performance* measurements that have a counter tag,
            // one backend call per measurement
            var performance = metrics
                .Where(metric =>
                {
                    var name = metric?["measurement"]?.GetValue<string>();
                    // The measurement name must match exactly, while the "counter" tag is matched
                    // ignoring case, so a tag listed as "Counter" still qualifies.
                    return name is "sqlserver_performance" or "sqlserver_performance_hist"
                          && metric?["tags"] is JsonArray tags
                          && tags.Any(tag => string.Equals(tag?.GetValue<string>(), "counter",
                              StringComparison.OrdinalIgnoreCase));
                })
                .ToArray();

            // The counter requests run concurrently, at most one per qualifying measurement.
            // Task.WhenAll keeps catalog order, so the loop below reports the first failing
            // measurement in that order.
            var fetched = await Task.WhenAll(performance.Select(async metric =>
            {
                // The Where above kept only nodes whose measurement is one of two string names, so
                // these null-forgiving reads are non-null here.
                var measurement = metric!["measurement"]!.GetValue<string>();
                var (counterStatus, counterBody) =
                    await central.GetAsync($"api/v1/metrics/{measurement}/tags/counter{org}", ct, refreshKey: true);
                return (metric, measurement, counterStatus, counterBody);
            }));

            // A single bad status or body ends the whole tool with an error, and the catalog is
            // then not returned even for the entries that succeeded.
            foreach (var (metric, measurement, counterStatus, counterBody) in fetched)
            {
                if ((int)counterStatus >= 300)
                {
                    return Error($"QMonitor returned HTTP {(int)counterStatus} while listing counters for " +
                        $"{measurement}: {counterBody}");
                }

                if (JsonNode.Parse(counterBody) is not JsonArray values)
                {
                    return Error($"QMonitor returned invalid counter values for {measurement}.");
                }

                // Blank and missing values are dropped, values differing only in case are merged
                // with the first occurrence kept, and the rest sorted ignoring case; ["b", "A",
                // "a", " "] becomes ["A", "b"].
                var counters = values
                    .Select(value => value?["counter"]?.GetValue<string>())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .Select(value => (JsonNode?)JsonValue.Create(value))
                    .ToArray();

                // The catalog entry is changed in place, replacing any availableCounters it
                // already had, and the array is serialized again below.
                metric!["availableCounters"] = new JsonArray(counters);
            }

            // Entries other than the two performance measurements are returned exactly as parsed.
            return metrics.ToJsonString();
        });

    /// <summary>
    /// Plain GET through GetAsync; Org trims the organization before putting it in the query
    /// string.
    /// </summary>
    [McpServerTool(Name = "list_instances", Title = "List instances", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Monitored SQL Server instances of one organization with Hub MCP access enabled, " +
        "as the sql_instance values used by get_metric filters (a named instance is HOST:INSTANCE). " +
        "For status and last data received use list_instance_status.")]
    public Task<string> ListInstancesAsync(
        [Description("Organization (from list_organizations); optional when the hub " +
            "reads a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        GetAsync("api/v1/metrics/instances" + Org(organization), ct);

    /// <summary>
    /// Validation runs synchronously before Run, so a bad name, range or filter is answered without
    /// any backend request.
    /// </summary>
    [McpServerTool(Name = "get_metric", Title = "Get metric data", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Returns data from exactly one measurement. Use list_metrics to verify the measurement, "
        + "fields, tag keys and available performance counter values. For performance counters, "
        + "sqlserver_performance is the general measurement. sqlserver_performance_hist contains only a "
        + "selected, downsampled subset for Capacity Planning; do not assume a counter is available there. "
        + "For 'series', request only needed fields, filter tags "
        + "(e.g. sql_instance=SRV01;counter=Batch Requests/sec), choose only needed tags, and set interval/aggregation to "
        + "keep results small. A single call can cover multiple instances; do not loop per server unless needed. "
        + "'rows' (events, statements, job runs, backups...) are raw and newest first: filter on tags and fields, "
        + "use limit (max 500) and, when the result has next_before, call again with before=next_before for older "
        + "rows (a page can hold fewer rows than limit). To count or summarize rows instead of reading them, set "
        + "aggregation (count works on any field; sum/max/min/mean/median/first/last need numeric fields) with "
        + "interval and optional tags to split by; limit and before do not apply then. "
        + "The result is an object: rows plus kind, time_range, interval_seconds and aggregation "
        + "actually used, group_by, interval_widened (true = the interval was enlarged to stay within the point "
        + "limit), row_count, truncated and next_before. Units of the fields are in list_metrics.")]
    public Task<string> GetMetricAsync(
        [Description("Measurement name from list_metrics")] string measurement,
        [Description("Start of the range, ISO-8601 UTC (e.g. 2026-10-20T08:00:00Z). " +
            "Maximum range in list_metrics (30 days, 400 for *_hist).")] DateTime from,
        [Description("End of the range, ISO-8601 UTC")] DateTime to,
        [Description("Optional comma-separated fields, default all")] string? fields = null,
        [Description("Optional comma-separated tags to split by: series default all; rows only " +
            "with aggregation, default none")] string? tags = null,
        [Description("Optional: mean (default for series), max, min, sum, last, first, count, " +
            "median. On rows it aggregates them per interval")] string? aggregation = null,
        [Description("Optional bucket in seconds (min 60): series, or rows with aggregation")] int? interval = null,
        [Description("Optional filters separated by ';', alternatives by '|' (so values cannot contain " +
            "';', '|' or ','): name=value (equal), name!=value, name~text (contains, case-insensitive), name>n, " +
            "name>=n, name<n, name<=n (numbers). Series filter on tags, rows on tags and fields " +
            "(e.g. 'sql_instance=SRV01|SRV02;database_name=Sales;duration>1000'). Events use the tag " +
            "server_instance_name, the others sql_instance (a named instance is written HOST:INSTANCE).")] string? filters = null,
        [Description("Optional, rows only: maximum rows (1-500, default 100)")] int? limit = null,
        [Description("Optional, rows only: rows older than this (next_before of the previous " +
            "call, as is), ISO-8601 UTC or epoch milliseconds")] string? before = null,
        [Description("Organization (from list_organizations); optional when the hub " +
            "reads a single organization")] string? organization = null,
        CancellationToken ct = default)
    {
        // CheckRange also rewrites from and to through ref as UTC, and those normalized values are
        // what FetchMetricAsync sends.
        var rangeError = CheckRange(measurement, ref from, ref to);
        // limit and before are passed on as given; the 1 to 500 range and the format of before are
        // left to the backend.
        var query = MetricQuery(fields, tags, aggregation, interval, organization);
        query["limit"] = limit?.ToString();
        query["before"] = before;
        // The ??= runs AddFilters only when the range is valid, so at most one error is reported,
        // range errors first.
        rangeError ??= AddFilters(query, filters);
        if (rangeError is not null)
        {
            return Task.FromResult(Error(rangeError));
        }

        return Run(async () =>
        {
            // FetchMetricAsync returns either a result object or a message, never both, so the
            // null-forgiving read is reached only on success.
            var (metric, error) = await FetchMetricAsync(measurement, from, to, query, ct);
            return error is not null ? Error(error) : metric!.ToJsonString();
        });
    }

    /// <summary>
    /// Fetches the examined period and a baseline of equal length, each as a single bucket, and
    /// joins them per tag combination with Compare.
    /// </summary>
    [McpServerTool(Name = "compare_metric", Title = "Compare metric periods", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Compares one measurement between a period and a baseline period of the same length (default: " +
        "the period just before). Each period is aggregated into a single value per field and tag combination; the " +
        "result has, for each field, current, baseline, change and change_percent (null when the baseline is 0 or " +
        "missing). Use it to tell whether a value is unusual before drilling down. Works on 'series' and on " +
        "'rows' with an aggregation (e.g. count of events). Same fields, tags, filters and limits " +
        "as get_metric (each period within the measurement's maximum range); split by few tags to keep it small.")]
    public Task<string> CompareMetricAsync(
        [Description("Measurement name from list_metrics")] string measurement,
        [Description("Start of the period to examine, ISO-8601 UTC")] DateTime from,
        [Description("End of the period to examine, ISO-8601 UTC")] DateTime to,
        [Description("Optional start of the baseline period, ISO-8601 UTC; it lasts " +
            "as long as the examined period. Default: the period just before")] DateTime? baselineFrom = null,
        [Description("Optional comma-separated fields, default all (numeric fields for rows)")] string? fields = null,
        [Description("Optional comma-separated tags to compare by: series default all, " +
            "rows default none")] string? tags = null,
        [Description("Optional: mean (default for series), max, min, sum, last, first, count, " +
            "median. Required for rows (e.g. count)")] string? aggregation = null,
        [Description("Optional filters, same syntax as get_metric")] string? filters = null,
        [Description("Organization (from list_organizations); optional when the hub " +
            "reads a single organization")] string? organization = null,
        CancellationToken ct = default)
    {
        // Truncating both ends to whole seconds before taking the length keeps the default
        // baseline ending exactly where the examined period starts.
        from = Seconds(Utc(from));
        to = Seconds(Utc(to));
        var rangeError = CheckRange(measurement, ref from, ref to);
        // For 08:00 to 10:00 the length is two hours, the interval sent is 7200 and the default
        // baseline is 06:00 to 08:00. With an invalid range the length can be zero or negative,
        // but that query is never sent because the range error is returned first.
        var length = to - from;
        // An explicit baselineFrom is only converted to UTC and truncated; its end comes from
        // adding the same length.
        var baseFrom = baselineFrom is null ? from - length : Seconds(Utc(baselineFrom.Value));

        // One bucket as long as the period, so each period aggregates into a single value
        var query = MetricQuery(fields, tags, aggregation,
            (int)Math.Ceiling(length.TotalSeconds), organization);
        // Filters go into the shared query, so both periods use identical filters, fields, tags
        // and aggregation.
        rangeError ??= AddFilters(query, filters);
        if (rangeError is not null)
        {
            return Task.FromResult(Error(rangeError));
        }

        return Run(async () =>
        {
            // The two periods are fetched one after the other, and the baseline only when the
            // examined period succeeded.
            var (current, error) = await FetchMetricAsync(measurement, from, to, query, ct);
            if (error is not null)
            {
                return Error(error);
            }

            // FetchMetricAsync writes timeFrom and timeTo into the dictionary it receives; the
            // copy gets the baseline times and leaves query as it was.
            var (baseline, baselineError) = await FetchMetricAsync(
                measurement, baseFrom, baseFrom + length, new Dictionary<string, string?>(query), ct);
            if (baselineError is not null)
            {
                // The prefix tells the model which of the two requests failed.
                return Error("Baseline period: " + baselineError);
            }

            return Compare(measurement, current!, baseline!).ToJsonString();
        });
    }

    /// <summary>
    /// Returns null when valid or a message otherwise. A null measurement is checked as "", which
    /// fails the pattern because at least one character is required.
    /// </summary>
    private string? CheckRange(string measurement, ref DateTime from, ref DateTime to)
    {
        if (!Name.IsMatch(measurement ?? ""))
        {
            return "Invalid measurement name.";
        }

        from = Utc(from);
        to = Utc(to);
        // The end must be strictly after the start, and exactly 400 days is still allowed; 400
        // days plus one second is rejected.
        if (to <= from || (to - from).TotalDays > MaxRangeDays)
        {
            return $"'to' must be after 'from' and the range at most {MaxRangeDays} days.";
        }

        return null;
    }

    /// <summary>
    /// Local and Utc values are converted, Utc ones staying unchanged, while Unspecified is read as
    /// already UTC with no shift: 08:00 Unspecified stays 08:00Z, and 08:00 Local at UTC+2 becomes
    /// 06:00Z.
    /// </summary>
    private static DateTime Utc(DateTime value) => value.Kind != DateTimeKind.Unspecified ? value.ToUniversalTime()
        : DateTime.SpecifyKind(value, DateTimeKind.Utc);

    // Truncates to whole seconds
    private static DateTime Seconds(DateTime value) => new(value.Ticks - value.Ticks % TimeSpan.TicksPerSecond, value.Kind);

    /// <summary>
    /// Every key is present even when its value is null; how null entries are rendered is left to
    /// LocalHttpApi.QueryString.
    /// </summary>
    private static Dictionary<string, string?> MetricQuery(string? fields, string? tags, string? aggregation,
        int? interval, string? organization) => new()
    {
        ["fields"] = fields,
        ["tags"] = tags,
        ["aggregation"] = aggregation,
        ["interval"] = interval?.ToString(),
        ["organization"] = organization
    };

    /// <summary>
    /// Adds one "filter." parameter per ';'-separated filter and returns null, or returns the
    /// message for the first bad filter. Entries already added then stay in query, but callers
    /// discard it on error. "sql_instance=SRV01|SRV02;duration&gt;1000" adds
    /// filter.sql_instance=SRV01,SRV02 and filter.duration.gt=1000.
    /// </summary>
    private static string? AddFilters(Dictionary<string, string?> query, string? filters)
    {
        // A null or empty string adds nothing, and empty pieces such as the tail of "a=1;;" are
        // skipped.
        foreach (var filter in (filters ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = FilterSyntax.Match(filter);
            if (!match.Success)
            {
                return "Invalid filter '" + filter +
                    "': use name=value, name!=value, name~text, name>n, name>=n, name<n or name<=n.";
            }

            // The "=" operator adds no suffix, so "database_name=Sales" becomes
            // filter.database_name, while "~" becomes filter.database_name.contains.
            var parameter = "filter." + match.Groups[1].Value + FilterOperators[match.Groups[2].Value];
            // Repeats are detected per name and operator: "duration>1;duration<5" is accepted as a
            // range, but "x=1;x=2" is rejected in favour of "x=1|2".
            if (query.ContainsKey(parameter))
            {
                return "Filter '" + match.Groups[1].Value + match.Groups[2].Value +
                    "' is repeated: put the alternatives in one filter with '|'.";
            }

            // Alternatives are trimmed and empty ones dropped, so "SRV01||SRV02 " becomes
            // "SRV01,SRV02"; a value made only of '|' yields an empty string.
            query[parameter] = string.Join(",",
                match.Groups[3].Value.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }

        return null;
    }

    /// <summary>
    /// Sends one metric request and wraps the response: the body's array becomes rows, and the
    /// headers become kind, interval, aggregation, grouping and paging fields. It adds timeFrom and
    /// timeTo to the caller's query dictionary.
    /// </summary>
    private async Task<(JsonObject? Result, string? Error)> FetchMetricAsync(
        string measurement, DateTime from, DateTime to, Dictionary<string, string?> query, CancellationToken ct)
    {
        // The "o" format of a UTC value ends in Z, for example 2026-10-20T08:00:00.0000000Z, so
        // the backend receives an explicit offset.
        query["timeFrom"] = from.ToString("o");
        query["timeTo"] = to.ToString("o");
        var (status, body, headers) = await central.GetWithHeadersAsync(
            $"api/v1/metrics/{measurement}{LocalHttpApi.QueryString(query)}", MetricHeaders, ct, true);
        if ((int)status >= 300)
        {
            return (null, $"QMonitor returned HTTP {(int)status}: {body}");
        }

        // A body that is valid JSON but not an array yields zero rows rather than an error;
        // invalid JSON throws a JsonException that Run handles.
        var rows = JsonNode.Parse(body) as JsonArray ?? [];
        // A next-page header both marks the result as truncated and is passed back as next_before
        // for the following call.
        var next = Header("X-Next-To");
        var grouping = Header("X-Group-By")?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? [];
        // The organization is the requested one if given, else the first row's organization, else
        // null. interval_seconds is null when its header is missing or not an integer, and
        // interval_widened is true only for the exact header text "true".
        var result = new JsonObject
        {
            ["measurement"] = measurement,
            ["organization"] = query.GetValueOrDefault("organization") ?? rows.FirstOrDefault()?["organization"]?.ToString(),
            ["kind"] = Header("X-Metric-Kind"),
            ["time_range"] = new JsonObject { ["from"] = from.ToString("o"), ["to"] = to.ToString("o") },
            ["interval_seconds"] = int.TryParse(Header("X-Interval-Seconds"), out var seconds) ? seconds : null,
            ["aggregation"] = Header("X-Aggregation"),
            ["group_by"] = new JsonArray(grouping.Select(t => (JsonNode)t).ToArray()),
            ["interval_widened"] = Header("X-Aggregated") == "true",
            ["row_count"] = rows.Count,
            ["truncated"] = next is not null,
            ["next_before"] = next,
            ["rows"] = rows
        };

        return (result, null);

        // Empty header values count as absent, so they yield null instead of an empty string.
        string? Header(string name)
        {
            return headers.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : null;
        }
    }

    // Keeps only the rows whose time is before the end of the requested range;
    // rows without a readable time are kept
    private static List<JsonNode?> InPeriod(JsonObject result)
    {
        // Without a readable end, the bound is DateTimeOffset.MaxValue and no row is dropped.
        // AssumeUniversal reads texts without an offset as UTC. The bound is exclusive: a row
        // stamped exactly 10:00 in a range ending 10:00 is dropped.
        var to = DateTimeOffset.TryParse(result["time_range"]?["to"]?.ToString(), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var end) ? end : DateTimeOffset.MaxValue;
        return (result["rows"] as JsonArray ?? []).Where(row =>
            !DateTimeOffset.TryParse(row?["time"]?.ToString(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var time) || time < to).ToList();
    }

    // Joins both period results by their grouping tags: each field gets current, baseline,
    // change and change_percent (null when the baseline is zero or absent)
    internal static JsonObject Compare(string measurement, JsonObject current, JsonObject baseline)
    {
        // Only the examined period's group_by is used, so both periods are keyed by the same tags
        // even if the baseline reported different ones.
        var groupBy = (current["group_by"] as JsonArray)?.Select(t => t?.ToString()).OfType<string>().ToList() ?? [];
        // Grouping tags and the time and organization columns are not compared as fields; names
        // are matched ignoring case.
        var skip = new HashSet<string>(groupBy, StringComparer.OrdinalIgnoreCase) { "time", "organization", "orgId" };

        string Key(JsonNode? row) => string.Join("\u001F", groupBy.Select(t => row?[t]?.ToString()));
        // Only JSON values readable as double count; anything else becomes null and makes change
        // null.
        double? Number(JsonNode? value) => value is JsonValue v && v.TryGetValue<double>(out var number) ? number : null;

        var currentRows = InPeriod(current);
        // Only the first row per key is kept, in both periods; later rows with the same key are
        // ignored.
        var baselineRows = InPeriod(baseline)
            .GroupBy(Key).ToDictionary(g => g.Key, g => g.First());
        // Keys present in the examined period come first in its row order, followed by keys found
        // only in the baseline.
        var keys = currentRows.Select(Key).Concat(baselineRows.Keys).Distinct().ToList();
        var currentByKey = currentRows.GroupBy(Key).ToDictionary(g => g.Key, g => g.First());

        var rows = new JsonArray();
        foreach (var key in keys)
        {
            var c = currentByKey.GetValueOrDefault(key);
            var b = baselineRows.GetValueOrDefault(key);
            var row = new JsonObject();
            foreach (var tag in groupBy)
            {
                // Tag values come from the examined row, or from the baseline row when the key
                // exists only there.
                row[tag] = (c ?? b)?[tag]?.ToString();
            }

            // Fields are the union of both rows' columns minus skip, so a field missing from one
            // period still appears, with a null on that side.
            var fields = new[] { c, b }
                .Where(r => r is not null)
                .SelectMany(r => r!.AsObject().Select(p => p.Key))
                .Where(k => !skip.Contains(k))
                .Distinct();
            foreach (var name in fields)
            {
                // Lifted arithmetic makes change null when either side is missing. Current 150
                // against baseline 100 gives change 50 and change_percent 50.0. Current 50 against
                // -100 gives change 150 and, through the absolute baseline, 150.0. A zero baseline
                // gives a change but a null percent.
                var now = Number(c?[name]);
                var before = Number(b?[name]);
                var change = now - before;
                row[name] = new JsonObject
                {
                    ["current"] = now,
                    ["baseline"] = before,
                    ["change"] = change is null ? null : Math.Round(change.Value, 4),
                    ["change_percent"] = change is null || before == 0 ? null : Math.Round(change.Value / Math.Abs(before!.Value) * 100, 1)
                };
            }

            rows.Add(row);
        }

        // The range and grouping nodes are deep-cloned because a System.Text.Json node can belong
        // to only one parent and they are still attached to the input objects.
        return new JsonObject
        {
            ["measurement"] = measurement,
            ["organization"] = current["organization"]?.ToString(),
            ["kind"] = current["kind"]?.ToString(),
            ["aggregation"] = current["aggregation"]?.ToString(),
            ["current_range"] = current["time_range"]?.DeepClone(),
            ["baseline_range"] = baseline["time_range"]?.DeepClone(),
            ["group_by"] = current["group_by"]?.DeepClone(),
            ["rows"] = rows
        };
    }

    /// <summary>
    /// Plain GET with no organization parameter, covering every organization the hub can read.
    /// </summary>
    [McpServerTool(Name = "list_instance_status", Title = "Instance status", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Monitored instances of all the hub's organizations with Hub MCP access enabled, with their status " +
            "(Online, Warning, Offline, Disabled), how long ago data arrived, edition, version, tags (Global Overview " +
            "dashboard). Start here to see which instances are reachable: an Offline instance has no recent metrics, so " +
            "missing data there is not zero activity.")]
    public Task<string> ListInstanceStatusAsync(CancellationToken ct = default) =>
        GetAsync("api/v1/reporting/instances", ct);

    /// <summary>
    /// Issues two GETs with the same optional instance filter and returns both bodies inside one
    /// object.
    /// </summary>
    [McpServerTool(Name = "list_issue_stats", Title = "Issue statistics", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Open issues from organizations with Hub MCP access enabled, counted by rule (predicate) and severity, and the daily trend of " +
            "opened/closed issues for the last 30 days (Issue Stats dashboard). Overview of where problems concentrate; then " +
            "list_open_issues for the single issues.")]
    public Task<string> ListIssueStatsAsync(
        [Description("Optional: only this SQL Server instance")] string? instance = null,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            var parameters = new Dictionary<string, string?> { ["instance"] = instance };
            var path = $"api/v1/reporting/IssuesByPredicate{LocalHttpApi.QueryString(parameters)}";
            var (byPredicateStatus, byPredicate) = await central.GetAsync(path, ct, refreshKey: true);
            path = $"api/v1/reporting/DailyTrend{LocalHttpApi.QueryString(parameters)}";
            // The second request is sent even when the first failed; both statuses are checked
            // together afterwards.
            var (dailyTrendStatus, dailyTrend) = await central.GetAsync(path, ct, refreshKey: true);
            if ((int)byPredicateStatus >= 300 || (int)dailyTrendStatus >= 300)
            {
                // The first failing status is reported, by-predicate before daily trend, and the
                // response bodies are not included.
                return Error($"QMonitor returned HTTP {(int)(byPredicateStatus >= (HttpStatusCode)300 ? byPredicateStatus : dailyTrendStatus)}");
            }

            // Both bodies are inserted verbatim, without parsing, as the values of the outer
            // object.
            return $$"""{"byPredicate":{{byPredicate}},"dailyTrend":{{dailyTrend}}}""";
        });

    /// <summary>
    /// top is clamped before sending, so 0 becomes 1 and 500 becomes 200.
    /// </summary>
    [McpServerTool(Name = "list_open_issues", Title = "List open issues", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Lists the open QMonitor issues from organizations with Hub MCP access enabled (newest first), each with its organization. Use organization and issue_id " +
        "with get_issue.")]
    public Task<string> ListOpenIssuesAsync(
        [Description("Optional: only issues of this SQL Server instance")] string? serverName = null,
        [Description("Maximum issues (1-200, default 50)")] int top = 50,
        [Description("Optional: only this organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_list_open_issues", new Dictionary<string, object?>
        {
            ["serverName"] = serverName,
            ["top"] = Math.Clamp(top, 1, 200),
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// The id is checked locally as a GUID but sent as the original string.
    /// </summary>
    [McpServerTool(Name = "get_issue", Title = "Get issue", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Details of one issue (title, description, server, database, status, dates) and of the rule " +
        "(predicate) that raised it, with its threshold. Next: get_issue_context for its history, get_metric for the " +
        "data behind it.")]
    public Task<string> GetIssueAsync(
        [Description("Issue id (GUID) from list_open_issues")] string issueId,
        [Description("Organization of the issue (from list_open_issues); optional with a " +
            "single organization")] string? organization = null,
        CancellationToken ct = default)
    {
        if (!Guid.TryParse(issueId, out _))
        {
            return Task.FromResult(Error("issueId must be a GUID."));
        }

        return Central("hub_get_issue", new Dictionary<string, object?>
        {
            ["issueId"] = issueId,
            ["organization"] = organization
        }, ct);
    }

    /// <summary>
    /// Parameter names are mapped to the central tool's: databaseName is sent as
    /// clientDatabaseName, with null turned into "", and predicateName is sent as alertCode.
    /// </summary>
    [McpServerTool(Name = "get_issue_context", Title = "Issue context", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("30-day history of the same issue on the same server/database (recurring or new?) and the " +
        "documentation of the rule: what it checks, why it matters, how to fix it.")]
    public Task<string> GetIssueContextAsync(
        [Description("SQL Server instance name")] string serverName,
        [Description("Database name, empty for instance-level issues")] string databaseName,
        [Description("Predicate (rule) name from get_issue")] string predicateName,
        [Description("Organization of the issue; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_get_issue_context", new Dictionary<string, object?>
        {
            ["serverName"] = serverName,
            ["clientDatabaseName"] = databaseName ?? "",
            ["alertCode"] = predicateName,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// Forwards only the organization; the rules come back as the central tool returns them.
    /// </summary>
    [McpServerTool(Name = "list_active_alerts", Title = "List enabled rules", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Monitoring rules (predicates) enabled for the organization, with their expressions and thresholds. Describes configured " +
        "checks, not open issues: use it to explain why an issue was raised or which checks exist.")]
    public Task<string> ListActiveAlertsAsync(
        [Description("Organization; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_list_active_alerts", new Dictionary<string, object?> { ["organization"] = organization }, ct);

    /// <summary>
    /// Both filters are optional and sent as given, null included.
    /// </summary>
    [McpServerTool(Name = "list_databases", Title = "Database inventory", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Database inventory of one organization (portal Inventory page): server, database, creation date, " +
        "size in MB, environment, description, IT and business contact, vendor, notes, tags, server version and " +
        "description.")]
    public Task<string> ListDatabasesAsync(
        [Description("Optional: only the databases of this SQL Server instance")] string? serverName = null,
        [Description("Organization; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_list_databases", new Dictionary<string, object?>
        {
            ["serverName"] = serverName,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// Arguments are forwarded unchanged; the issue id is not checked as a GUID here.
    /// </summary>
    [McpServerTool(Name = "close_issue", Title = "Close issue", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false),
        Description("Closes one open issue in QMonitor with a closing note. Only when the user asks. The rule can raise it again: to stop that, " +
        "exclude_issue.")]
    public Task<string> CloseIssueAsync(
        [Description("Issue id (GUID) from list_open_issues")] string issueId,
        [Description("Closing note: why the issue is closed")] string? notes = null,
        [Description("Organization of the issue; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_close_issue", new Dictionary<string, object?>
        {
            ["issueId"] = issueId,
            ["notes"] = notes,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// The title and description length limits and the severity values are stated to the model but
    /// not checked here; all arguments go to the central tool as given.
    /// </summary>
    [McpServerTool(Name = "create_issue", Title = "Create manual issue", ReadOnly = false, Destructive = false, Idempotent = false, OpenWorld = false),
        Description("Creates a new manual issue in QMonitor, like the portal's Issues page. It is not linked to a monitoring rule, " +
        "so it cannot be excluded or trigger a rule autofix. Only when the user asks.")]
    public Task<string> CreateIssueAsync(
        [Description("Issue title (required, maximum 250 characters)")] string title,
        [Description("Issue description (maximum 500 characters)")] string? description = null,
        [Description("Optional SQL Server instance from the organization's monitored servers")] string? serverName = null,
        [Description("Optional database from the organization's inventory for the selected instance")] string? databaseName = null,
        [Description("Optional severity: Critical, High, Medium or Low")] string? severity = null,
        [Description("Optional issue tags")] string[]? tags = null,
        [Description("Organization; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_create_issue", new Dictionary<string, object?>
        {
            ["title"] = title,
            ["description"] = description,
            ["serverName"] = serverName,
            ["databaseName"] = databaseName,
            ["severity"] = severity,
            ["tags"] = tags,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// Forwards the id and organization unchanged.
    /// </summary>
    [McpServerTool(Name = "reopen_issue", Title = "Reopen issue", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false),
        Description("Reopens one closed issue in QMonitor. Only when the user asks.")]
    public Task<string> ReopenIssueAsync(
        [Description("Issue id (GUID)")] string issueId,
        [Description("Organization of the issue; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_reopen_issue", new Dictionary<string, object?>
        {
            ["issueId"] = issueId,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// The scope flags default to true, which gives the narrowest exclusion; each false flag widens
    /// it. closeIssues is false unless asked for.
    /// </summary>
    [McpServerTool(Name = "exclude_issue", Title = "Exclude issue", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false),
        Description("Creates an exclusion from an issue raised by a rule: the rule is no longer evaluated on the chosen scope (by default the " +
        "instance, database and object of the issue; fewer scope fields = wider exclusion). Only when the user asks, after telling them the scope.")]
    public Task<string> ExcludeIssueAsync(
        [Description("Issue id (GUID)")] string issueId,
        [Description("Limit the exclusion to the instance of the issue")] bool byInstance = true,
        [Description("Limit the exclusion to the database of the issue, if it has one")] bool byDatabase = true,
        [Description("Limit the exclusion to the object of the issue, if it has one")] bool byObject = true,
        [Description("Optional: limit to the instances with this tag (one of the tags of the issue's server)")] string? instanceTag = null,
        [Description("Optional: limit to this server group (one of the groups of the issue's server)")] string? instanceGroup = null,
        [Description("Also close the open issues that match the exclusion")] bool closeIssues = false,
        [Description("Organization of the issue; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_exclude_issue", new Dictionary<string, object?>
        {
            ["issueId"] = issueId,
            ["byInstance"] = byInstance,
            ["byDatabase"] = byDatabase,
            ["byObject"] = byObject,
            ["instanceTag"] = instanceTag,
            ["instanceGroup"] = instanceGroup,
            ["closeIssues"] = closeIssues,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// Forwards only the organization; its exclusion ids are what remove_exclusion takes.
    /// </summary>
    [McpServerTool(Name = "list_exclusions", Title = "List exclusions", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Exclusions of one organization: rules disabled on an instance, database, object, tag or server group.")]
    public Task<string> ListExclusionsAsync(
        [Description("Organization; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_list_exclusions", new Dictionary<string, object?> { ["organization"] = organization }, ct);

    /// <summary>
    /// The exclusion id is forwarded as given.
    /// </summary>
    [McpServerTool(Name = "remove_exclusion", Title = "Remove exclusion", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = false),
        Description("Removes one exclusion: the rule is evaluated again on that scope. Closed issues stay closed. Only when the user asks.")]
    public Task<string> RemoveExclusionAsync(
        [Description("exclusion_id from list_exclusions")] string exclusionId,
        [Description("Organization; optional with a single organization")] string? organization = null,
        CancellationToken ct = default) =>
        Central("hub_remove_exclusion", new Dictionary<string, object?>
        {
            ["exclusionId"] = exclusionId,
            ["organization"] = organization
        }, ct);

    /// <summary>
    /// PollAsync refreshes the queue before it is read; the result carries the time of that poll
    /// and the pending issues under camelCase names.
    /// </summary>
    [McpServerTool(Name = "list_new_issues", Title = "New issues", ReadOnly = true, Idempotent = true, OpenWorld = false),
        Description("Issues opened since the hub started watching and not yet acknowledged: the hub refreshes QMonitor " +
        "before returning this queue. Review each one (get_issue, get_issue_context, get_metric, list_instance_status). When the data " +
        "clearly shows the cause on an instance you can see, propose a fix to the user (T-SQL or steps, risk, how to verify): nothing is " +
        "executed by QMonitor or by the hub, the user decides. Then acknowledge the issues you reviewed (acknowledge_issues).")]
    public Task<string> ListNewIssuesAsync(CancellationToken ct = default) =>
        Run(async () =>
        {
            var state = await issues.PollAsync(ct);
            return JsonSerializer.Serialize(new { lastCheckUtc = state.LastPollUtc, newIssues = state.Pending });
        });

    /// <summary>
    /// Takes a comma-separated id list and removes those ids from the IssueWatcher queue, returning
    /// whatever AcknowledgeAsync reports.
    /// </summary>
    [McpServerTool(Name = "acknowledge_issues", Title = "Acknowledge issues", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false),
        Description("Removes reviewed issues from the list_new_issues queue. It does not close them in QMonitor.")]
    public Task<string> AcknowledgeIssuesAsync(
        [Description("Comma-separated issue ids (GUID)")] string issueIds,
        CancellationToken ct = default) =>
        Run(async () =>
        {
            // Entries are trimmed and empty ones dropped, so "id1,,id2 " yields two ids.
            var ids = (issueIds ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToList();
            // One malformed id rejects the whole request, so nothing is acknowledged unless every
            // entry is a GUID.
            if (ids.Count == 0 || ids.Any(i => !Guid.TryParse(i, out _)))
            {
                return Error("issueIds must be comma-separated GUIDs.");
            }

            // Guid.Parse cannot fail here because every entry already passed TryParse.
            var acknowledged = await issues.AcknowledgeAsync(ids.Select(Guid.Parse), ct);
            return JsonSerializer.Serialize(new { acknowledged });
        });

    /// <summary>
    /// Trims the organization name, so " Acme " and "Acme" produce the same query string.
    /// </summary>
    private static string Org(string? organization) =>
        LocalHttpApi.QueryString(new Dictionary<string, string?> { ["organization"] = organization?.Trim() });

    /// <summary>
    /// CallerMemberName captures the public tool method and hands it to Run; otherwise Run would
    /// see GetAsync as its caller and tag the request "get".
    /// </summary>
    private Task<string> GetAsync(string pathAndQuery, CancellationToken ct, [CallerMemberName] string? caller = null) =>
        Run(async () =>
        {
            // Any status from 300 up becomes an error that carries the response body; lower
            // statuses return the body unchanged.
            var (status, body) = await central.GetAsync(pathAndQuery, ct, refreshKey: true);
            return (int)status < 300 ? body : Error($"QMonitor returned HTTP {(int)status}: {body}");
        }, caller);

    /// <summary>
    /// Forwards the caller's name the same way as GetAsync, so the central tool call is tagged with
    /// the MCP tool name.
    /// </summary>
    private Task<string> Central(string tool, Dictionary<string, object?> arguments, CancellationToken ct,
        [CallerMemberName] string? caller = null) =>
        Run(() => central.CallCentralToolAsync(tool, arguments, ct), caller);

    // Converts backend failures into a tool result the model can read and recover from,
    // instead of failing the MCP request
    private async Task<string> Run(Func<Task<string>> call, [CallerMemberName] string? caller = null)
    {
        // The tool tag is derived by dropping "Async" and inserting '_' before each non-initial
        // capital, then lowercasing: ListInstanceStatusAsync becomes list_instance_status. For
        // every tool here the result equals its McpServerTool name, so renaming a method changes
        // the value. It is set before the call so it is in place while the call runs.
        CentralClient.Tool.Value = Regex.Replace((caller?.EndsWith("Async") == true ? caller[..^5] : caller) ?? "", "(?<!^)([A-Z])", "_$1").ToLowerInvariant();
        // Only the listed exception types become error results; any other exception propagates to
        // the MCP layer.
        try
        {
            return await call();
        }
        catch (HubNotEnrolledException exception)
        {
            // The enrolment message is passed to the model as is.
            return Error(exception.Message);
        }
        catch (HttpRequestException exception)
        {
            // The exception message is kept after the prefix so the model can tell the failing
            // connection step.
            return Error("QMonitor is not reachable: " + exception.Message);
        }
        catch (Exception exception) when (exception is TaskCanceledException or McpException or JsonException)
        {
            // TaskCanceledException covers both cancellation through ct and an HTTP timeout, and
            // JsonException covers unparsable backend bodies.
            return Error("The request to QMonitor failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Every error result in this class is built here, so each is logged once as a warning and
    /// returned as {"error": message}.
    /// </summary>
    private string Error(string message)
    {
        logger.LogWarning("MCP tool error: {Message}", message);
        return JsonSerializer.Serialize(new { error = message });
    }
}
