using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;

namespace Alnorel.QMonitor.Hub;

/// <summary>
/// Hub side of the exchange with QMonitor: enrollment against the anonymous endpoints, integration with the normal
/// HTTP endpoints (<c>/api/v1/*</c>) through the key, automatic rotation and call to the central tools over MCP
/// (<c>/mcp/hub</c>).
/// </summary>
public class CentralClient
{
    /// <summary>Header that carries the client's tool name in calls to the central API.</summary>
    public const string ToolHeader = "X-Hub-Tool";

    private const string KeyHeader = "X-Api-Key";

    /// <summary>Tool name attached to the central calls: the MCP tool being dispatched plus the exporter operation.</summary>
    public static readonly AsyncLocal<string?> Tool = new();

    /// <summary>Margin before expiration under which the key is rotated.</summary>
    private static readonly TimeSpan RotateBefore = TimeSpan.FromDays(1);

    private readonly HubOptions _options;
    private readonly HubCredentialStore _store;
    private readonly ILogger<CentralClient> _logger;
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HubCredential? _credential;

    /// <param name="http">On-demand HTTP instance; allows test injection and defaults to a client to <c>{ApiUrl}/</c>.</param>
    public CentralClient(HubOptions options, HubCredentialStore store, ILogger<CentralClient> logger, HttpClient? http = null)
    {
        _options = options;
        _store = store;
        _logger = logger;
        _http = http ?? new HttpClient { BaseAddress = new Uri(options.ApiUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
    }

    #region  Enrollment (anonymous)

    /// <summary>Starts enrollment: creates a pending request in QMonitor and returns the code to show to the user.</summary>
    public async Task<Guid> InitiateEnrollmentAsync(string clientId, CancellationToken ct)
    {
        using var response = await _http.PostAsJsonAsync("api/v1/hub/enrollment/initiate",
            new { clientId, machineName = Environment.MachineName, windowsUser = Environment.UserDomainName + "\\" + Environment.UserName }, ct);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        return body.GetProperty("enrollmentCode").GetGuid();
    }

    /// <summary>
    /// Queries the enrollment status. When approved, the API key comes back on the first query and the credential
    /// is saved: the call returns the credential (authorization already issued a seven-day key).
    /// </summary>
    public async Task<HubCredential?> PollEnrollmentAsync(Guid code, string clientId, CancellationToken ct)
    {
        JsonElement body = await _http.GetFromJsonAsync<JsonElement>($"api/v1/hub/enrollment/status/{code}", ct);
        switch (body.GetProperty("status").GetString())
        {
            case "keys_ready":
                var credential = new HubCredential(clientId, body.GetProperty("apiKey").GetString()!,
                    body.GetProperty("userEmail").GetString()!, body.GetProperty("hubName").GetString()!, DateTime.UtcNow.AddDays(7));
                _store.Save(credential);
                _credential = credential;
                return credential;
            case "pending":
                return null;
            default:
                throw new HubNotEnrolledException("The enrollment request expired or was already used: run enroll again.");
        }
    }

    #endregion

    #region  Lifecycle and rotation

    /// <summary>Current credential, rotating the key when it is nearing expiration.</summary>
    public async Task<HubCredential> GetCredentialAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            _credential = Load();
            if (_credential.ExpiresAt - DateTime.UtcNow < RotateBefore)
                using (await HubHost.LockAsync("rotate", ct))
                {
                    // Another process may have rotated while we waited for the lock: reread before rotating again.
                    _credential = Load();
                    if (_credential.ExpiresAt - DateTime.UtcNow < RotateBefore)
                        await RotateAsync(ct);
                }
            return _credential;
        }
        finally
        {
            _lock.Release();
        }
    }

    private HubCredential Load() => _store.Load()
        ?? throw new HubNotEnrolledException("The hub is not enrolled: run QMonitorHub enroll.");

    private async Task RotateAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/v1/hub/rotate");
        request.Headers.Add(KeyHeader, _credential!.ApiKey);
        using var response = await _http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new HubNotEnrolledException("The hub key was revoked or expired more than a week ago: run QMonitorHub enroll.");
        if (!response.IsSuccessStatusCode)
        {
            // Rotation failure within the window does not cut the call: the current key still works until expiration.
            _logger.LogWarning("Hub key rotation failed with HTTP {Status}, retrying later.", (int)response.StatusCode);
            if (_credential.ExpiresAt < DateTime.UtcNow)
                throw new HttpRequestException("The hub key expired and could not be rotated: check the connection to QMonitor.");
            return;
        }

        var body = await response.Content.ReadFromJsonAsync<JsonElement>(ct);
        HubCredential rotated = _credential with
        {
            ApiKey = body.GetProperty("apiKey").GetString()!,
            ExpiresAt = body.GetProperty("expiresAt").GetDateTime(),
        };
        _store.Save(rotated);
        _credential = rotated;
        _logger.LogInformation("Hub key rotated, it now expires on {Expires:yyyy-MM-dd}.", rotated.ExpiresAt);

        // Identity check with the new key, without triggering another rotation.
        await GetAsync("api/v1/hub/me", ct, refreshKey: false);
    }

    #endregion

    #region  Normal HTTP endpoints (/api/v1/*)

    /// <summary>GET in the normal API returning the HTTP code and the body; the caller interprets the code.</summary>
    public async Task<(HttpStatusCode status, string body)> GetAsync(string pathAndQuery, CancellationToken ct, bool refreshKey = true)
    {
        var (status, body, _) = await GetWithHeadersAsync(pathAndQuery, [], ct, refreshKey);
        return (status, body);
    }

    /// <summary>GET in the normal API that also reports response headers the client asks for (<paramref name="headers"/>, name→value of the first value).</summary>
    public async Task<(HttpStatusCode status, string body, IReadOnlyDictionary<string, string?> headers)> GetWithHeadersAsync(
        string pathAndQuery, IEnumerable<string> headers, CancellationToken ct, bool refreshKey = true)
    {
        HubCredential credential = refreshKey ? await GetCredentialAsync(ct) : _credential!;
        using var request = new HttpRequestMessage(HttpMethod.Get, pathAndQuery);
        request.Headers.Add(KeyHeader, credential.ApiKey);
        if (Tool.Value is { } tool)
            request.Headers.Add(ToolHeader, tool);
        var sw = Stopwatch.StartNew();
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, ct);
            string body = await response.Content.ReadAsStringAsync(ct);
            _logger.Log(response.IsSuccessStatusCode ? LogLevel.Information : LogLevel.Warning,
                "QMonitor GET {Path} -> {Status} in {Ms} ms", pathAndQuery, (int)response.StatusCode, sw.ElapsedMilliseconds);

            var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in headers)
                if (response.Headers.TryGetValues(name, out IEnumerable<string>? list))
                    values[name] = list.FirstOrDefault();

            return (response.StatusCode, body, values);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _logger.LogWarning(ex, "QMonitor GET {Path} failed after {Ms} ms", pathAndQuery, sw.ElapsedMilliseconds);
            throw;
        }
    }

    #endregion

    #region  Central tools over MCP (/mcp/hub)

    /// <summary>Call to a central MCP tool, returning the text of the aggregated contents.</summary>
    public virtual async Task<string> CallCentralToolAsync(string tool, IReadOnlyDictionary<string, object?> arguments, CancellationToken ct)
    {
        HubCredential credential = await GetCredentialAsync(ct);
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(_options.ApiUrl.TrimEnd('/') + "/mcp/hub"),
            TransportMode = HttpTransportMode.StreamableHttp,
            AdditionalHeaders = Tool.Value is { } toolName ? new Dictionary<string, string?> { [KeyHeader] = credential.ApiKey, [ToolHeader] = toolName }
                : new Dictionary<string, string?> { [KeyHeader] = credential.ApiKey },
        });
        var sw = Stopwatch.StartNew();
        try
        {
            await using McpClient client = await McpClient.CreateAsync(transport, cancellationToken: ct);
            CallToolResult result = await client.CallToolAsync(tool, arguments, cancellationToken: ct);
            _logger.Log(result.IsError == true ? LogLevel.Warning : LogLevel.Information,
                "QMonitor MCP {Tool} -> {Result} in {Ms} ms", tool, result.IsError == true ? "error" : "ok", sw.ElapsedMilliseconds);
            return string.Join("\n", result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or McpException)
        {
            _logger.LogWarning(ex, "QMonitor MCP {Tool} failed after {Ms} ms", tool, sw.ElapsedMilliseconds);
            throw;
        }
    }

    #endregion
}
