using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace Alnorel.QMonitor.Hub;

/// <summary>Compares this program's version with the latest hub version that QMonitor announces.</summary>
public class HubUpdater(HubOptions options, ILogger<HubUpdater> logger)
{
    private readonly HttpClient _http = new() { BaseAddress = new Uri(options.ApiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>The program's version, such as 1.0.0.</summary>
    public static string CurrentText { get; } = typeof(HubUpdater).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion.Split('+')[0];

    /// <summary>Latest hub version published by QMonitor (anonymous endpoint).</summary>
    public async Task<string> GetLatestTextAsync(CancellationToken ct)
    {
        var body = await _http.GetFromJsonAsync<JsonElement>("api/v1/hub/version", ct);
        return body.GetProperty("version").GetString()!;
    }

    /// <summary>True when <paramref name="latest"/> is a version above <see cref="CurrentText"/>.</summary>
    public static bool IsNewer(string latest) =>
        Version.TryParse(latest, out var version) && version > Version.Parse(CurrentText);

    /// <summary>Logs a warning when a newer hub is published; any failure is only logged.</summary>
    public async Task NotifyIfNewerAsync()
    {
        try
        {
            var latest = await GetLatestTextAsync(CancellationToken.None);
            if (IsNewer(latest))
                logger.LogWarning("QMonitor Hub {Latest} is available, this is {Current}.", latest, CurrentText);
        }
        catch (Exception error)
        {
            logger.LogInformation("Could not check for a newer hub: {Message}", error.Message);
        }
    }
}
