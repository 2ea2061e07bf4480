// Stand-in for the central QMonitor service (not the real one): the in-memory model and its seed file.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QMonitorCentral;

public record Seed(string LatestHubVersion, List<User> Users, List<Organization> Organizations, List<Metric> Catalog,
    List<SeriesSeed> Series, List<Point> Rows);

public record User(string Email, List<string> Organizations);

public record Organization(string Name, List<Instance> Instances, List<Database> Databases, List<Predicate> Predicates,
    List<Issue> Issues, List<Exclusion> Exclusions);

public record Instance(string Name, string Status, DateTime LastDataAt, string Edition, string Version, List<string> Tags, List<string> Groups);

public record Database(string Server, string Name, DateTime CreatedAt, double SizeMb, string Environment, string Description,
    string ItContact, string BusinessContact, string Vendor, string Notes, List<string> Tags);

public record Predicate(string Code, string Name, string Severity, string Expression, double Threshold, bool Enabled, string Documentation);

public class Issue
{
    public Guid IssueId { get; set; } = Guid.NewGuid();
    public string Organization { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Description { get; set; }
    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? Object { get; set; }
    public string? Predicate { get; set; }
    public string Severity { get; set; } = "Medium";
    public List<string> Tags { get; set; } = [];
    public DateTime OpenedAt { get; set; } = DateTime.UtcNow;
    public DateTime? ClosedAt { get; set; }
    public string? ClosingNotes { get; set; }
    public string Status => ClosedAt is null ? "Open" : "Closed";
}

public record Exclusion(Guid ExclusionId, string Predicate, string? Server, string? Database, string? Object,
    string? InstanceTag, string? InstanceGroup, DateTime CreatedAt);

public record Metric(string Measurement, string Kind, string Description, List<string> Fields, List<string> Tags,
    Dictionary<string, string>? FieldTypes, Dictionary<string, string>? Units, int MaxRangeDays);

/// <summary>A series laid out at start: one point every <see cref="EveryMinutes"/> over <see cref="Days"/> days,
/// each field cycling through its listed values.</summary>
public record SeriesSeed(string Organization, string Measurement, Dictionary<string, string> Tags, int EveryMinutes, int Days,
    Dictionary<string, double[]> Fields);

public record Point(string Organization, string Measurement, DateTime Time, Dictionary<string, string> Tags,
    Dictionary<string, JsonElement> Fields);

/// <summary>Reads "-90m", "-6h" or "-2d" as that long before now, so the seed stays current; writes ISO-8601 UTC.</summary>
public class RelativeTimeConverter : JsonConverter<DateTime>
{
    public override DateTime Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        var text = reader.GetString()!;
        var now = DateTime.UtcNow;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
        if (!text.StartsWith('-'))
            return DateTime.Parse(text, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        var amount = double.Parse(text[1..^1], System.Globalization.CultureInfo.InvariantCulture);
        return now - text[^1] switch
        {
            'm' => TimeSpan.FromMinutes(amount),
            'h' => TimeSpan.FromHours(amount),
            _ => TimeSpan.FromDays(amount)
        };
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
}
