/*
 * Provides the shared setup every Hub command builds on: a per-user data folder, an exclusive lock
 * file, and service and logging registration. Configuration layers four sources, where later ones
 * override earlier ones: the base file next to the binary, the user overlay, QMONITORHUB_
 * environment variables and command-line arguments. The mode string passed to AddHubServices
 * decides whether the issue watcher runs as a hosted service and how noisy the console is.
 * AddHubServices also replaces the global Serilog logger as a side effect.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Events;

namespace Alnorel.QMonitor.Hub;

/// <summary>
/// The Hub entry points share this host factory: <c>qmonitorhub mcp</c> and <c>qmonitorhub serve</c>
/// get identical services and the same <see cref="DataDirectory"/>.
/// </summary>
public static class HubHost
{
    // {Mode} tags each line with the transport so a shared log file stays attributable.
    private const string Template = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Mode,-6} {Message:lj}{NewLine}{Exception}";

    /// <summary>The fixed per-user data directory (<c>LocalApplicationData\QMonitorHub</c>).</summary>
    public static string DataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.DoNotVerify), "QMonitorHub");

    /// <summary>
    /// Sits under the data directory; the file sink's path lies inside it.
    /// </summary>
    public static string LogDirectory => Path.Combine(DataDirectory, "logs");

    /// <summary>
    /// The writable settings overlay on top of the base <c>appsettings.json</c> next to the binary.
    /// Precedence: command line > env vars (QMONITORHUB_) > overlay > base.
    /// </summary>
    public static string UserSettingsFile => Path.Combine(DataDirectory, "appsettings.json");

    /// <summary>
    /// Single-instance guard: an OS-level exclusive lock on a fixed file in the data directory.
    ///
    /// IOException is caught only around the open itself, with a bounded retry (300 attempts,
    /// 100 ms apart, ~30 s); after that the exception propagates.
    /// </summary>
    public static async Task<FileStream> LockAsync(string name, CancellationToken ct)
    {
        // FileStream does not create missing parent folders, so the directory must exist before
        // the open.
        Directory.CreateDirectory(DataDirectory);
        var path = Path.Combine(DataDirectory, name + ".lock");
        // The exception filter lets attempts 0 through 299 retry, so attempt 300 is the last open
        // and its IOException reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            // The returned stream holds the lock with FileShare.None until the caller disposes it,
            // so the caller must keep it alive for the whole run.
            try
            {
                // OpenOrCreate, not CreateNew: the file persists forever — never File.Delete (racy).
                return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 300)
            {
                // Cancelling ct ends the wait by throwing out of the delay instead of making
                // another attempt.
                await Task.Delay(100, ct);
            }
        }
    }

    /// <summary>
    /// <paramref name="mode"/> names the transport (mcp, serve, enroll, status, update) and is
    /// stamped onto every line as {Mode} so logs are attributable in a shared file.
    /// </summary>
    public static void AddHubServices(IServiceCollection services, IConfiguration configuration, string mode)
    {
        // A missing or empty "Hub" section binds to null, so the defaults of a fresh HubOptions
        // apply.
        var options = configuration.GetSection("Hub").Get<HubOptions>() ?? new HubOptions();
        services.AddSingleton(options);
        services.AddSingleton<HubCredentialStore>();
        services.AddSingleton<CentralClient>();
        services.AddSingleton<HubUpdater>();
        // IssueWatcher is a singleton, and the hosted-service registration below resolves that
        // same instance rather than creating a second one.
        services.AddSingleton<IssueWatcher>();

        // Only the serving modes run the IssueWatcher as a hosted service; one-shot invocations
        // (enroll/status/update) must not.
        if (mode is "mcp" or "serve")
            services.AddHostedService(sp => sp.GetRequiredService<IssueWatcher>());

        // Minimum level: "Hub": { "LogLevel": "debug" } (default Information).
        // `update` joins enroll/status in the machine-readable group.
        var level = Enum.TryParse<LogEventLevel>(configuration["Hub:LogLevel"], true, out var parsed) ? parsed : LogEventLevel.Information;
        // Any mode other than these three, including mcp and serve, gets full verbose console
        // output.
        var machineReadable = mode is "enroll" or "status" or "update";
        // The more specific Microsoft.Hosting.Lifetime override wins over the Microsoft one, so
        // startup and shutdown lines still show. The file sink always uses the full template,
        // exceptions included, whatever the mode.
        var loggerConfiguration = new LoggerConfiguration()
            .MinimumLevel.Is(level)
            .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
            .MinimumLevel.Override("Microsoft.Hosting.Lifetime", LogEventLevel.Information)
            .MinimumLevel.Override("ModelContextProtocol", LogEventLevel.Warning)
            .Enrich.WithProperty("Mode", mode)
            .WriteTo.Console(
                // machine-readable modes: warnings/errors only.
                restrictedToMinimumLevel: machineReadable ? LogEventLevel.Warning : LogEventLevel.Verbose,
                // machine-readable output drops the exception dump
                outputTemplate: machineReadable ? Template.Replace("{Exception}", "") : Template,
                // all console output goes to stderr
                standardErrorFromLevel: LogEventLevel.Verbose)
            .WriteTo.File(
                Path.Combine(LogDirectory, "hub-.log"),  // daily-rolled; shared by all modes
                outputTemplate: Template,
                fileSizeLimitBytes: 10 * 1024 * 1024,
                shared: true,
                rollingInterval: RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14);
        // This sets the static logger used by the whole process, so calling AddHubServices again
        // replaces it.
        Log.Logger = loggerConfiguration.CreateLogger();

        // With no logger argument, AddSerilog uses the static Log.Logger set above, and dispose:
        // true flushes and closes it when the provider is disposed.
        services.AddLogging(builder => builder.ClearProviders().AddSerilog(dispose: true));
    }

    /// <summary>Config sources shared by the host and the monitor-side diagnostics.
    /// Both the base file and the per-user overlay are optional.</summary>
    public static IConfiguration Configuration(string[] args) =>
        AddUserConfiguration(new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true), args)   // base ships with the plugin
        .Build();

    /// <summary>
    /// Public so a host builder can add the same overlay, environment and command-line layers; for
    /// example, QMONITORHUB_Hub__LogLevel=debug sets Hub:LogLevel.
    /// </summary>
    public static IConfigurationBuilder AddUserConfiguration(IConfigurationBuilder builder, string[] args) =>
        builder.AddJsonFile(UserSettingsFile, optional: true)
            .AddEnvironmentVariables(prefix: "QMONITORHUB_")//__ separates sections
            .AddCommandLine(args);
}
