// Stand-in for the central QMonitor service (not the real one): hub keys, enrollment and the organizations'
// data, all in memory and seeded from seed.json at start.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QMonitorCentral;

/// <summary>A refused request: its message goes back to the hub as the error.</summary>
public class CentralException(string message, int status = 400) : Exception(message)
{
    public int Status => status;
}

/// <summary>What one key reads: the hub approved by a user, with the user's organizations.</summary>
public record Account(string HubName, string UserEmail, List<string> Organizations);

public class Enrollment(string clientId, string hubName)
{
    public string ClientId => clientId;
    public string HubName => hubName;
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
    public string State { get; set; } = "pending";
    public string? ApiKey { get; set; }
    public Account? Account { get; set; }
}

public class CentralState
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new RelativeTimeConverter(), new JsonStringEnumConverter() },
    };

    /// <summary>How long a key works, and how long an enrollment code waits for its approval.</summary>
    public static readonly TimeSpan KeyLifetime = TimeSpan.FromDays(7), CodeLifetime = TimeSpan.FromMinutes(15);

    private readonly Dictionary<string, (Account Account, DateTime ExpiresAt)> _keys = [];
    private readonly Dictionary<Guid, Enrollment> _enrollments = [];

    public CentralState(string seedFile)
    {
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), Json)!;
        foreach (var organization in Seed.Organizations)
            foreach (var issue in organization.Issues)
                issue.Organization = organization.Name;
        var now = DateTime.UtcNow;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerMinute));
        Points = Seed.Rows.Concat(Seed.Series.SelectMany(series =>
            Enumerable.Range(0, series.Days * 24 * 60 / series.EveryMinutes).Select(i => new Point(series.Organization, series.Measurement,
                now.AddMinutes(-i * series.EveryMinutes), series.Tags,
                series.Fields.ToDictionary(f => f.Key, f => JsonSerializer.SerializeToElement(f.Value[i % f.Value.Length])))))).ToList();
    }

    public Seed Seed { get; }
    public List<Point> Points { get; }

    /// <summary>Guards every read and change of the state.</summary>
    public object Sync { get; } = new();

    #region Enrollment and keys

    public Guid Initiate(string clientId, string machineName, string windowsUser)
    {
        var code = Guid.NewGuid();
        lock (Sync) _enrollments[code] = new Enrollment(clientId, $"{machineName} ({windowsUser})");
        return code;
    }

    /// <summary>The portal's approval: the user gives the hub access to the user's organizations.</summary>
    public void Decide(Guid code, string? userEmail, bool approve)
    {
        lock (Sync)
        {
            var enrollment = Pending(code);
            if (!approve)
            {
                enrollment.State = "refused";
                return;
            }
            var user = Seed.Users.FirstOrDefault(u => string.Equals(u.Email, userEmail, StringComparison.OrdinalIgnoreCase))
                ?? throw new CentralException($"Unknown user '{userEmail}'.");
            enrollment.Account = new Account(enrollment.HubName, user.Email, user.Organizations);
            enrollment.ApiKey = NewKey(enrollment.Account);
            enrollment.State = "keys_ready";
        }
    }

    private Enrollment Pending(Guid code)
    {
        var enrollment = _enrollments.GetValueOrDefault(code) ?? throw new CentralException("Unknown enrollment code.", 404);
        if (enrollment.State == "pending" && DateTime.UtcNow - enrollment.CreatedAt > CodeLifetime)
            enrollment.State = "expired";
        return enrollment.State == "pending" ? enrollment : throw new CentralException($"The enrollment is {enrollment.State}.", 409);
    }

    /// <summary>The status of a code; the key is handed out once, on the first read after the approval.</summary>
    public object Status(Guid code)
    {
        lock (Sync)
        {
            var enrollment = _enrollments.GetValueOrDefault(code) ?? throw new CentralException("Unknown enrollment code.", 404);
            if (enrollment.State == "pending")
                try { Pending(code); } catch (CentralException) { }
            if (enrollment.State != "keys_ready")
                return new { status = enrollment.State };
            enrollment.State = "used";
            return new { status = "keys_ready", apiKey = enrollment.ApiKey, userEmail = enrollment.Account!.UserEmail, hubName = enrollment.HubName };
        }
    }

    private string NewKey(Account account)
    {
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        _keys[key] = (account, DateTime.UtcNow + KeyLifetime);
        return key;
    }

    /// <summary>The account of a key that is known and not expired, else null.</summary>
    public Account? Authenticate(string? key)
    {
        lock (Sync)
            return key is not null && _keys.TryGetValue(key, out var entry) && entry.ExpiresAt > DateTime.UtcNow ? entry.Account : null;
    }

    /// <summary>A new key for the same account; the old one stops working.</summary>
    public (string ApiKey, DateTime ExpiresAt) Rotate(string key)
    {
        lock (Sync)
        {
            var (account, _) = _keys[key];
            _keys.Remove(key);
            var rotated = NewKey(account);
            return (rotated, _keys[rotated].ExpiresAt);
        }
    }

    public DateTime ExpiresAt(string key)
    {
        lock (Sync) return _keys[key].ExpiresAt;
    }

    /// <summary>The portal's revocation of a key.</summary>
    public bool Revoke(string key)
    {
        lock (Sync) return _keys.Remove(key);
    }

    #endregion

    /// <summary>
    /// The organization a call is about: the named one when the account reads it, else the account's only
    /// organization; refused when it is left out and the account reads several.
    /// </summary>
    public Organization Resolve(Account account, string? organization)
    {
        var name = string.IsNullOrWhiteSpace(organization)
            ? account.Organizations.Count == 1 ? account.Organizations[0]
                : throw new CentralException($"organization is required: this hub reads {string.Join(", ", account.Organizations)}.")
            : account.Organizations.FirstOrDefault(o => string.Equals(o, organization.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new CentralException($"Unknown organization '{organization}': this hub reads {string.Join(", ", account.Organizations)}.", 404);
        return Seed.Organizations.First(o => o.Name == name);
    }

    public IEnumerable<Organization> Readable(Account account) =>
        Seed.Organizations.Where(o => account.Organizations.Contains(o.Name));
}
