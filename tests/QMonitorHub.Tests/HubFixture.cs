using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alnorel.QMonitor.Hub.Tests;

[CollectionDefinition("hub")]
public class HubCollection : ICollectionFixture<HubFixture>;

/// <summary>
/// Starts the central stand-in on a free loopback port and enrolls a hub for ana@acme.test (two organizations)
/// in a temporary home; every hub process of the tests runs with its per-user folders in such a home.
/// </summary>
public sealed class HubFixture : IAsyncLifetime
{
    private static readonly string Root = FindRoot(AppContext.BaseDirectory);
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent!.Name;
    private readonly string _temp = Directory.CreateTempSubdirectory("qmonitorhub-tests").FullName;
    private readonly List<Process> _processes = [];
    private Process _central = null!;

    public string CentralUrl { get; private set; } = "";
    public HttpClient Central { get; private set; } = null!;
    public string Home { get; private set; } = "";
    public McpClient Mcp { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        CentralUrl = $"http://127.0.0.1:{FreePort()}";
        _central = Start(Path.Combine(Root, "stubs", "QMonitorCentral", "bin", Configuration, "net10.0", "QMonitorCentral.dll"),
            NewHome(), "--urls", CentralUrl);
        Central = await AnsweringAsync(CentralUrl, "api/v1/hub/version");
        Home = NewHome();
        var (exitCode, outcome) = await EnrollAsync(Home, approve: true);
        Assert.Equal(0, exitCode);
        Assert.Equal("ana@acme.test", outcome.GetProperty("userEmail").GetString());
        Mcp = await McpAsync(Home);
    }

    public async Task DisposeAsync()
    {
        await Mcp.DisposeAsync();
        foreach (var process in _processes.Append(_central).Where(p => !p.HasExited))
            process.Kill(entireProcessTree: true);
        Directory.Delete(_temp, recursive: true);
    }

    public string NewHome() => Directory.CreateDirectory(Path.Combine(_temp, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Runs <c>qmonitorhub enroll</c>, approves or refuses the code it shows, and returns its exit code and JSON.</summary>
    public async Task<(int ExitCode, JsonElement Outcome)> EnrollAsync(string home, bool approve, string user = "ana@acme.test")
    {
        var hub = Start(HubDll, home, "enroll");
        var line = await hub.StandardError.ReadLineAsync();
        var code = Regex.Match(line ?? "", "[0-9a-f]{8}-[0-9a-f-]{27}").Value;
        (await Central.PostAsync($"portal/enrollments/{code}/{(approve ? "approve?user=" + user : "refuse")}", null)).EnsureSuccessStatusCode();
        return await EndAsync(hub);
    }

    /// <summary>Runs a one-shot mode and returns its exit code and the JSON it printed.</summary>
    public Task<(int ExitCode, JsonElement Outcome)> RunAsync(string home, string mode) => EndAsync(Start(HubDll, home, mode));

    /// <summary>Starts <c>qmonitorhub serve</c> on a free port and returns a client for it once it answers.</summary>
    public async Task<HttpClient> ServeAsync(string home)
    {
        var port = FreePort();
        Start(HubDll, home, "serve", $"--Hub:Port={port}");
        return await AnsweringAsync($"http://localhost:{port}", "/metrics/a%3Fb");
    }

    /// <summary>A client for <paramref name="url"/>, returned once one GET of <paramref name="path"/> gets an answer.</summary>
    private static async Task<HttpClient> AnsweringAsync(string url, string path)
    {
        var client = new HttpClient { BaseAddress = new Uri(url) };
        for (var attempt = 0; ; attempt++)
            try
            {
                await client.GetAsync(path);
                return client;
            }
            catch (HttpRequestException) when (attempt < 100)
            {
                await Task.Delay(200);
            }
    }

    /// <summary>An MCP client connected to <c>qmonitorhub mcp</c> over stdio.</summary>
    public Task<McpClient> McpAsync(string home) => McpClient.CreateAsync(new StdioClientTransport(new StdioClientTransportOptions
    {
        Command = "dotnet",
        Arguments = [HubDll, "mcp"],
        EnvironmentVariables = Environment(home)!,
    }));

    public async Task<string> CallAsync(McpClient client, string tool, Dictionary<string, object?>? arguments = null)
    {
        var result = await client.CallToolAsync(tool, arguments ?? [], cancellationToken: CancellationToken.None);
        return string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
    }

    public Task<string> CallAsync(string tool, Dictionary<string, object?>? arguments = null) => CallAsync(Mcp, tool, arguments);

    private static string HubDll => Path.Combine(Root, "src", "bin", Configuration, "net10.0", "qmonitorhub.dll");

    private Dictionary<string, string> Environment(string home) => new()
    {
        ["HOME"] = home,
        ["XDG_DATA_HOME"] = Path.Combine(home, "data"),
        ["XDG_CONFIG_HOME"] = Path.Combine(home, "config"),
        ["QMONITORHUB_Hub__ApiUrl"] = CentralUrl,
    };

    private Process Start(string dll, string home, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        foreach (var (name, value) in Environment(home))
            info.Environment[name] = value;
        var process = Process.Start(info)!;
        _processes.Add(process);
        return process;
    }

    private static async Task<(int, JsonElement)> EndAsync(Process process)
    {
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, JsonSerializer.Deserialize<JsonElement>(output));
    }

    private static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static string FindRoot(string folder) =>
        Directory.Exists(Path.Combine(folder, "stubs")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/'))!);
}

/// <summary>The credential file of a test home, for the tests that age or inspect it.</summary>
public class HomeCredentialStore(string home) : HubCredentialStore
{
    protected override string LinuxFile => Path.Combine(home, "config", "qmonitorhub", "credential.enc");
}
