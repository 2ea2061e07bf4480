/*
 * Runs the command-line tool: the first argument picks a mode, and the remaining arguments go to
 * that mode's configuration. mcp builds a generic host that serves HubMcpTools over stdin and
 * stdout. serve runs LocalHttpApi on the configured port. enroll, status and update build a plain
 * service provider, run one operation, print its outcome as one JSON object on stdout and return
 * its exit code. Any other first argument, including none, prints the usage to stderr and returns
 * 2.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Alnorel.QMonitor.Hub;

/// <summary>Start of <c>qmonitorhub &lt;mode&gt;</c>: mcp, serve, enroll, status or update.</summary>
public static class Program
{
    /// <summary>
    /// Web defaults give camelCase names, so the outcome's HubName property is printed as
    /// "hubName".
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<int> Main(string[] args)
    {
        // With no arguments the mode is the empty string, which falls through to the usage branch.
        var mode = args.FirstOrDefault() ?? "";
        var rest = args.Skip(1).ToArray();
        switch (mode)
        {
            case "mcp":
                // The content root is the executable's folder, so the host finds its settings
                // files there, whatever the working directory is.
                var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = rest, ContentRootPath = AppContext.BaseDirectory });
                HubHost.AddUserConfiguration(builder.Configuration, rest);
                HubHost.AddHubServices(builder.Services, builder.Configuration, mode);
                builder.Services.AddMcpServer(o => o.ServerInstructions = HubMcpTools.Instructions)
                    .WithStdioServerTransport()
                    .WithTools<HubMcpTools>();
                // RunAsync only returns once the host stops.
                await builder.Build().RunAsync();
                return 0;
            case "serve":
                // The port comes from the "Hub" section, or 5090 when that section is absent.
                var port = Options(HubHost.Configuration(rest)).Port;
                await using (var app = LocalHttpApi.Build(rest, port))
                    await app.RunAsync();
                return 0;
            case "enroll" or "status" or "update":
                var configuration = HubHost.Configuration(rest);
                var services = new ServiceCollection();
                HubHost.AddHubServices(services, configuration, mode);
                await using (var provider = services.BuildServiceProvider())
                {
                    // Only the outcome goes to stdout; prompts go to stderr, so stdout stays
                    // parseable JSON.
                    var (exitCode, outcome) = await RunOnceAsync(mode, provider, CancellationToken.None);
                    Console.WriteLine(JsonSerializer.Serialize(outcome, Json));
                    return exitCode;
                }
            default:
                Console.Error.WriteLine("Usage: qmonitorhub mcp | serve | enroll | status | update");
                return 2;
        }
    }

    /// <summary>
    /// Get gives null when the section is missing, and then every setting keeps its default.
    /// </summary>
    private static HubOptions Options(IConfiguration configuration) =>
        configuration.GetSection("Hub").Get<HubOptions>() ?? new HubOptions();

    /// <summary>The one-shot modes: the outcome is printed as JSON, and a failure is reported, not thrown.</summary>
    private static async Task<(int, object)> RunOnceAsync(string mode, IServiceProvider services, CancellationToken ct)
    {
        var central = services.GetRequiredService<CentralClient>();
        try
        {
            switch (mode)
            {
                case "enroll":
                    // The lock handle is held for the whole enrollment and released when the using
                    // block ends, also on an exception.
                    using (await HubHost.LockAsync("enroll", ct))
                    {
                        // A stored credential keeps its client id across re-enrollment; otherwise
                        // a new GUID is used.
                        var clientId = services.GetRequiredService<HubCredentialStore>().Load()?.ClientId ?? Guid.NewGuid().ToString();
                        var code = await central.InitiateEnrollmentAsync(clientId, ct);
                        Console.Error.WriteLine($"Approve this hub in QMonitor with the code {code}; waiting for the approval...");
                        HubCredential? credential;
                        // Polls every two seconds until a credential comes back; with
                        // CancellationToken.None this ends only on a credential or an exception.
                        while ((credential = await central.PollEnrollmentAsync(code, clientId, ct)) is null)
                            await Task.Delay(TimeSpan.FromSeconds(2), ct);
                        return (0, new { enrolled = true, credential.HubName, credential.UserEmail, credential.ExpiresAt });
                    }
                case "status":
                    // A HubNotEnrolledException from these calls is caught below and reported as
                    // enrolled false.
                    var current = await central.GetCredentialAsync(ct);
                    var (status, body) = await central.GetAsync("api/v1/hub/me", ct);
                    // The exit code is 0 only for a status below 300. For example, a 401 gives
                    // exit code 1, and the raw body is reported as a string.
                    return ((int)status < 300 ? 0 : 1, new
                    {
                        enrolled = true, current.HubName, current.UserEmail, current.ExpiresAt, centralStatus = (int)status,
                        me = (int)status < 300 ? JsonSerializer.Deserialize<JsonElement>(body) : (object)body
                    });
                // Main only passes enroll, status or update here, so this branch handles update.
                default:
                    var latest = await services.GetRequiredService<HubUpdater>().GetLatestTextAsync(ct);
                    return (0, new { current = HubUpdater.CurrentText, latest, updateAvailable = HubUpdater.IsNewer(latest) });
            }
        }
        catch (HubNotEnrolledException error)
        {
            // Exceptions of other types are not caught here and leave Main.
            return (1, new { enrolled = false, error = error.Message });
        }
        catch (HttpRequestException error)
        {
            return (1, new { error = "QMonitor is not reachable: " + error.Message });
        }
    }
}
