// Stand-in for the central QMonitor service (not the real one): metric reads computed from the seeded points.
using System.Globalization;
using System.Text.Json;

namespace QMonitorCentral;

public static class Metrics
{
    /// <summary>Most rows that one aggregated answer holds before its interval is widened.</summary>
    public const int MaxPoints = 2000;

    private static readonly string[] Aggregations = ["mean", "max", "min", "sum", "last", "first", "count", "median"];

    private static readonly string[] Operators = ["", ".ne", ".contains", ".gt", ".gte", ".lt", ".lte"];

    public static Metric Find(CentralState state, string measurement) =>
        state.Seed.Catalog.FirstOrDefault(m => m.Measurement == measurement)
        ?? throw new CentralException($"Unknown measurement '{measurement}'.", 404);

    /// <summary>The distinct values of one tag, as objects named by the tag.</summary>
    public static IEnumerable<Dictionary<string, string>> TagValues(CentralState state, Organization organization, string measurement, string tag)
    {
        if (!Find(state, measurement).Tags.Contains(tag))
            throw new CentralException($"'{tag}' is not a tag of {measurement}.", 404);
        return state.Points.Where(p => p.Organization == organization.Name && p.Measurement == measurement && p.Tags.ContainsKey(tag))
            .Select(p => p.Tags[tag]).Distinct().Order(StringComparer.Ordinal).Select(v => new Dictionary<string, string> { [tag] = v });
    }

    /// <summary>One measurement over a range: raw rows newest first, or aggregated over interval buckets.</summary>
    public static (List<Dictionary<string, object?>> Rows, Dictionary<string, string> Headers) Query(
        CentralState state, Organization organization, string measurement, IQueryCollection query)
    {
        var metric = Find(state, measurement);
        var to = Time(query["timeTo"].FirstOrDefault() ?? query["to"].FirstOrDefault(), "timeTo") ?? DateTime.UtcNow;
        var from = Time(query["timeFrom"].FirstOrDefault() ?? query["from"].FirstOrDefault(), "timeFrom") ?? to.AddDays(-1);
        if (to <= from || (to - from).TotalDays > metric.MaxRangeDays)
            throw new CentralException($"timeTo must be after timeFrom and the range at most {metric.MaxRangeDays} days.");
        var rows = metric.Kind == "rows";

        var fields = List(query["fields"]) ?? metric.Fields;
        if (fields.FirstOrDefault(f => !metric.Fields.Contains(f)) is { } unknownField)
            throw new CentralException($"'{unknownField}' is not a field of {measurement}.");

        var points = state.Points.Where(p => p.Organization == organization.Name && p.Measurement == measurement && p.Time >= from && p.Time < to);
        foreach (var (key, value) in query.Where(q => q.Key.StartsWith("filter.", StringComparison.OrdinalIgnoreCase)))
        {
            var name = key["filter.".Length..];
            var op = Operators.Last(o => o == "" || name.EndsWith(o, StringComparison.Ordinal));
            name = name[..^op.Length];
            if (!metric.Tags.Contains(name) && !(rows && metric.Fields.Contains(name)))
                throw new CentralException($"Cannot filter {measurement} on '{name}'.");
            var filter = Filter(op, value.ToString().Split(','));
            points = points.Where(p => filter(p.Tags.TryGetValue(name, out var tag) ? JsonSerializer.SerializeToElement(tag)
                : p.Fields.GetValueOrDefault(name)));
        }

        var aggregation = query["aggregation"].FirstOrDefault() ?? (rows ? null : "mean");
        var headers = new Dictionary<string, string> { ["X-Metric-Kind"] = metric.Kind, ["X-Aggregated"] = "false" };
        if (aggregation is null)
            return (Page(organization, points, fields, query, headers), headers);
        if (!Aggregations.Contains(aggregation))
            throw new CentralException($"Unknown aggregation '{aggregation}': use {string.Join(", ", Aggregations)}.");

        var groupBy = List(query["tags"]) ?? (rows ? [] : metric.Tags);
        if (groupBy.FirstOrDefault(t => !metric.Tags.Contains(t)) is { } unknownTag)
            throw new CentralException($"'{unknownTag}' is not a tag of {measurement}.");
        if (aggregation != "count")
        {
            // Text fields only count: asked for, they are refused; by default they are left out.
            if (query["fields"].Count > 0 && fields.FirstOrDefault(f => metric.FieldTypes?.GetValueOrDefault(f) == "text") is { } text)
                throw new CentralException($"'{text}' is a text field: only count applies to it.");
            fields = fields.Where(f => metric.FieldTypes?.GetValueOrDefault(f) != "text").ToList();
        }

        var interval = query["interval"].Count == 0 ? 300 : int.TryParse(query["interval"], out var seconds) ? seconds : 0;
        if (interval < 60)
            throw new CentralException("interval is a number of seconds, at least 60.");
        var list = points.ToList();
        var groups = list.GroupBy(p => string.Join("\u001F", groupBy.Select(t => p.Tags.GetValueOrDefault(t)))).Count();
        var buckets = Math.Ceiling((to - from).TotalSeconds / interval);
        if (buckets * groups > MaxPoints)
        {
            interval = (int)Math.Ceiling((to - from).TotalSeconds * groups / MaxPoints / 60) * 60;
            headers["X-Aggregated"] = "true";
        }
        headers["X-Interval-Seconds"] = interval.ToString(CultureInfo.InvariantCulture);
        headers["X-Aggregation"] = aggregation;
        headers["X-Group-By"] = string.Join(",", groupBy);

        var result = list
            .GroupBy(p => (Bucket: (long)((p.Time - from).TotalSeconds / interval), Key: string.Join("\u001F", groupBy.Select(t => p.Tags.GetValueOrDefault(t)))))
            .OrderBy(g => g.Key.Bucket).ThenBy(g => g.Key.Key, StringComparer.Ordinal)
            .Select(g =>
            {
                var row = new Dictionary<string, object?> { ["time"] = from.AddSeconds(g.Key.Bucket * interval), ["organization"] = organization.Name };
                foreach (var tag in groupBy)
                    row[tag] = g.First().Tags.GetValueOrDefault(tag);
                var ordered = g.OrderBy(p => p.Time).ToList();
                foreach (var field in fields)
                    row[field] = Aggregate(aggregation, ordered.Where(p => p.Fields.ContainsKey(field)).Select(p => p.Fields[field]).ToList());
                return row;
            }).ToList();
        return (result, headers);
    }

    // Raw rows, newest first, one page of at most limit rows older than before.
    private static List<Dictionary<string, object?>> Page(Organization organization, IEnumerable<Point> points, List<string> fields,
        IQueryCollection query, Dictionary<string, string> headers)
    {
        var limit = int.TryParse(query["limit"], out var given) ? given : 100;
        if (limit is < 1 or > 500)
            throw new CentralException("limit must be between 1 and 500.");
        if (Time(query["before"].FirstOrDefault(), "before") is { } before)
            points = points.Where(p => p.Time < before);
        var page = points.OrderByDescending(p => p.Time).Take(limit + 1).ToList();
        if (page.Count > limit)
        {
            page.RemoveAt(limit);
            headers["X-Next-To"] = page[^1].Time.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }
        return page.Select(p =>
        {
            var row = new Dictionary<string, object?> { ["time"] = p.Time, ["organization"] = organization.Name };
            foreach (var (tag, value) in p.Tags)
                row[tag] = value;
            foreach (var field in fields)
                row[field] = p.Fields.GetValueOrDefault(field);
            return row;
        }).ToList();
    }

    private static Func<JsonElement, bool> Filter(string op, string[] values)
    {
        if (op is "" or ".ne" or ".contains")
            return op switch
            {
                "" => v => values.Contains(Text(v)),
                ".ne" => v => !values.Contains(Text(v)),
                _ => v => values.Any(x => Text(v).Contains(x, StringComparison.OrdinalIgnoreCase)),
            };
        if (!double.TryParse(values[0], CultureInfo.InvariantCulture, out var bound))
            throw new CentralException($"Filter {op[1..]} takes a number, not '{values[0]}'.");
        return v => v.ValueKind == JsonValueKind.Number && op switch
        {
            ".gt" => v.GetDouble() > bound,
            ".gte" => v.GetDouble() >= bound,
            ".lt" => v.GetDouble() < bound,
            _ => v.GetDouble() <= bound,
        };
    }

    private static string Text(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString()!,
        JsonValueKind.Undefined or JsonValueKind.Null => "",
        _ => value.GetRawText(),
    };

    private static object? Aggregate(string aggregation, List<JsonElement> values)
    {
        if (aggregation == "count")
            return values.Count;
        var numbers = values.Where(v => v.ValueKind == JsonValueKind.Number).Select(v => v.GetDouble()).ToList();
        if (numbers.Count == 0)
            return null;
        var sorted = numbers.Order().ToList();
        return aggregation switch
        {
            "mean" => numbers.Average(),
            "max" => sorted[^1],
            "min" => sorted[0],
            "sum" => numbers.Sum(),
            "first" => numbers[0],
            "last" => numbers[^1],
            _ => sorted.Count % 2 == 1 ? sorted[sorted.Count / 2] : (sorted[sorted.Count / 2 - 1] + sorted[sorted.Count / 2]) / 2,
        };
    }

    private static List<string>? List(Microsoft.Extensions.Primitives.StringValues value) =>
        value.Count == 0 ? null : value.ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>ISO-8601 (UTC unless it says otherwise) or epoch milliseconds; null when absent.</summary>
    public static DateTime? Time(string? text, string name)
    {
        if (string.IsNullOrEmpty(text))
            return null;
        if (long.TryParse(text, out var epoch))
            return DateTime.UnixEpoch.AddMilliseconds(epoch);
        return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var time)
            ? time : throw new CentralException($"{name} is not a valid time: '{text}'.");
    }
}
