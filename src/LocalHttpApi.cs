/*
 * Builds an unstarted ASP.NET Core app that listens only on loopback and relays GET reads to the
 * central service through the container's CentralClient. A request passes the local-origin check
 * and logging middleware, then a shared rate limiter and a 60-second timeout, and finally an
 * endpoint. Each endpoint filters the caller's query string against one of the static whitelists,
 * then hands path and query to Forward, which copies the central's status and body back. The one
 * exception is /issues/new, which runs a poll of IssueWatcher instead of relaying.
 */
using System.Diagnostics;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Alnorel.QMonitor.Hub;

/// <summary>
/// Runs the app's local HTTP API in-process, on the loopback interface at
/// the given port. Nothing outside this machine can reach the socket, and
/// requests that look like they come from a browser page are refused.
///
/// Only reporting is served: each route relays one read to the central,
/// with a fixed whitelist of query parameters. Admin routes and ingestion
/// stay out of reach.
/// </summary>
public static class LocalHttpApi
{
    /// <summary>
    /// One to 128 letters, digits, underscores, dots or hyphens; measurement and tag route values
    /// must match before they are interpolated into the central path, so "cpu_load" passes while a
    /// value containing "?" or "&amp;" gets 400.
    /// </summary>
    private static readonly Regex Name = new(@"^[A-Za-z0-9_.\-]{1,128}$", RegexOptions.Compiled);
    /// <summary>
    /// Compared case-insensitively with the request's host, port excluded; IsLocalRequest also
    /// accepts the bare "::1" form besides the bracketed one listed here.
    /// </summary>
    private static readonly string[] AllowedHosts = ["localhost", "127.0.0.1", "[::1]"];
    /// <summary>
    /// Case-insensitive whitelist for the single-measurement route; parameters starting with
    /// "filter." are let through there as well.
    /// </summary>
    private static readonly HashSet<string> MetricParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "timeFrom", "timeTo", "from", "to", "interval", "fields", "tags",
        "aggregation", "limit", "before", "organization",
    };
    /// <summary>
    /// Catalog, instance list and tag-value routes relay nothing but organization.
    /// </summary>
    private static readonly HashSet<string> OrgParam = new(StringComparer.OrdinalIgnoreCase)
    {
        "organization",
    };
    /// <summary>
    /// Shared by the by-predicate, by-tag and daily-trend reporting routes.
    /// </summary>
    private static readonly HashSet<string> IssueParams = new(StringComparer.OrdinalIgnoreCase)
    {
        "instance", "from", "to",
    };

    /// <summary>
    /// Registration order matters: the local check runs before rate limiting, so refused requests
    /// use no permits.
    /// </summary>
    public static WebApplication Build(string[] args, int port)
    {
        // A slim builder rooted at the app's directory, plus the user's configuration.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Applied before AddHubServices, which receives this same configuration object.
        HubHost.AddUserConfiguration(builder.Configuration, args);

        builder.WebHost.ConfigureKestrel(k =>
        {
            // Loopback on both address families; nothing network-reachable.
            k.Listen(IPAddress.Loopback, port);
            // Same port on both families; a port already taken on either one makes startup fail.
            k.Listen(IPAddress.IPv6Loopback, port);
            // Kestrel refuses any request whose body exceeds zero bytes, so only bodiless requests
            // reach the endpoints.
            k.Limits.MaxRequestBodySize = 0;         // GET-only surface
            // Request line and headers together are capped at 16 KiB.
            k.Limits.MaxRequestHeadersTotalSize = 16 * 1024;
        });

        // A runaway script may not saturate the app or its central:
        // one shared fixed-window limiter for all local callers.
        builder.Services.AddRateLimiter(o =>
        {
            // Replaces the middleware's default rejection status with 429.
            o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // The partition key is the constant "local", so all callers draw from one counter: the
            // 121st request within a minute gets 429 until the window replenishes.
            o.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(
                _ => RateLimitPartition.GetFixedWindowLimiter("local", _ => new()
                {
                    PermitLimit = 120,
                    Window = TimeSpan.FromMinutes(1),
                    AutoReplenishment = true,
                }));
        });

        // Enforced by UseRequestTimeouts below, which cancels the token the endpoints receive as
        // ct after 60 seconds.
        builder.Services.AddRequestTimeouts(o => o.DefaultPolicy =
            new() { Timeout = TimeSpan.FromSeconds(60) });

        // HubUpdater is later fetched with GetRequiredService from the container built here, so it
        // has to be registered at this point.
        HubHost.AddHubServices(builder.Services, builder.Configuration, "serve");
        var app = builder.Build();
        // The logger is captured by the middleware and startup callback below.
        var log = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("LocalHttp");

        // Reject anything that did not arrive as a local, non-browser
        // request: it is refused and named in the log. Everything else is
        // logged with its status and duration.
        app.Use(async (context, next) =>
        {
            var request = context.Request;
            // Host must be a loopback name; any Origin header, or a Sec-Fetch-Site other than
            // absent, "none" or "same-origin", yields 403 with an empty body.
            if (!IsLocalRequest(request))
            {
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
                log.LogWarning("Rejected {Method} {Path}: Host {Host}, Origin {Origin}, Sec-Fetch-Site {FetchSite}",
                    request.Method, request.Path, request.Host.Value,
                    request.Headers.Origin.ToString(), request.Headers["Sec-Fetch-Site"].ToString());
                // Returning without next() means no limiter, timeout or endpoint runs for this
                // request.
                return;
            }
            // Timing covers everything downstream, so 429 rejections from the limiter are logged
            // here with their status too.
            var sw = Stopwatch.StartNew();
            try
            {
                await next();
                log.LogInformation("{Method} {Path}{Query} -> {Status} in {Ms} ms",
                    request.Method, request.Path, request.QueryString,
                    context.Response.StatusCode, sw.ElapsedMilliseconds);
            }
            catch (Exception error)
            {
                log.LogError(error, "{Method} {Path}{Query} failed after {Ms} ms",
                    request.Method, request.Path, request.QueryString, sw.ElapsedMilliseconds);
                // Rethrown after logging so the server still produces its normal error response.
                throw;
            }
        });
        // Both sit after the local check, which sees every request first.
        app.UseRateLimiter();
        app.UseRequestTimeouts();

        // Liveness and identity: relays the central's view of this hub.
        app.MapGet("/status", (CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/hub/me", ct));

        // The metrics catalog, relayed unchanged.
        app.MapGet("/metrics/catalog", (HttpRequest request, CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/metrics/catalog" + QueryString(request, OrgParam.Contains), ct));

        // Literal segments outrank the {measurement} parameter, so "catalog" and "instances" never
        // reach the single-measurement route.
        app.MapGet("/metrics/instances", (HttpRequest request, CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/metrics/instances" + QueryString(request, OrgParam.Contains), ct));

        // Metrics of one measurement. Only the whitelisted parameters and
        // filter.* parameters are relayed.
        app.MapGet("/metrics/{measurement}", (string measurement, HttpRequest request, CentralClient central, CancellationToken ct) =>
            Name.IsMatch(measurement)
                ? Forward(central, $"api/v1/metrics/{measurement}" + QueryString(request, k =>
                      MetricParams.Contains(k) || k.StartsWith("filter.", StringComparison.OrdinalIgnoreCase)), ct)
                : Task.FromResult(Results.BadRequest()));

        // Tag values of one measurement.
        app.MapGet("/metrics/{measurement}/tags/{tag}", (string measurement, string tag, HttpRequest request, CentralClient central, CancellationToken ct) =>
            Name.IsMatch(measurement) && Name.IsMatch(tag)
                ? Forward(central, $"api/v1/metrics/{measurement}/tags/{tag}" + QueryString(request, OrgParam.Contains), ct)
                : Task.FromResult(Results.BadRequest()));

        // Reporting keeps its own PascalCase paths.
        app.MapGet("/issues/by-predicate", (HttpRequest request, CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/reporting/IssuesByPredicate" + QueryString(request, IssueParams.Contains), ct));

        // Same whitelist as by-predicate: instance, from and to.
        app.MapGet("/issues/by-tag", (HttpRequest request, CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/reporting/IssuesByTag" + QueryString(request, IssueParams.Contains), ct));

        // Fires once the server is listening, so the logged URL is reachable.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            log.LogInformation("QMonitor Hub {Version} listening on http://localhost:{Port} (loopback only), logs in {LogDirectory}",
                HubUpdater.CurrentText, port, HubHost.LogDirectory);
            // The returned task is not awaited, so the startup callback returns without waiting
            // for the check.
            app.Services.GetRequiredService<HubUpdater>().NotifyIfNewerAsync();
        });

        // Runs one poll of the issue watcher and returns the time of the
        // last check and the issues still pending.
        app.MapGet("/issues/new", async (IssueWatcher issues, CancellationToken ct) =>
        {
            // Only the not-enrolled case is mapped; other failures propagate to the logging
            // middleware.
            try
            {
                var state = await issues.PollAsync(ct);
                // Answers with state.LastPollUtc as lastCheckUtc and state.Pending as newIssues.
                return Results.Ok(new { lastCheckUtc = state.LastPollUtc, newIssues = state.Pending });
            }
            catch (HubNotEnrolledException error)
            {
                // Same 503 shape as Forward, so callers see one error format.
                return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        });

        // Issue counts per day, relayed from the central's reporting.
        app.MapGet("/issues/daily-trend", (HttpRequest request, CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/reporting/DailyTrend" + QueryString(request, IssueParams.Contains), ct));

        // Live instance states, relayed from the central's reporting.
        app.MapGet("/instances/status", (CentralClient central, CancellationToken ct) =>
            Forward(central, "api/v1/reporting/instances", ct));

        // The caller starts the returned app.
        return app;
    }

    // Accept only requests addressed to a loopback host that carry no
    // Origin header and no cross-site Sec-Fetch-Site value.
    internal static bool IsLocalRequest(HttpRequest request) =>
        (AllowedHosts.Contains(request.Host.Host, StringComparer.OrdinalIgnoreCase) || request.Host.Host == "::1")
        && !request.Headers.ContainsKey("Origin")
        && request.Headers["Sec-Fetch-Site"].ToString() is "" or "none" or "same-origin";

    /// <summary>
    /// One read on the central, relayed verbatim with its status code; a hub
    /// that is not enrolled answers 503. Callers validate what they
    /// interpolate into the path; this only relays.
    /// </summary>
    private static async Task<IResult> Forward(CentralClient central, string pathAndQuery, CancellationToken ct)
    {
        // Any exception other than HubNotEnrolledException propagates to the logging middleware.
        try
        {
            // The central's status is kept, so a 404 upstream reaches the caller as 404.
            var (status, body) = await central.GetAsync(pathAndQuery, ct, true);
            // The body is labelled application/json whatever the central sent.
            return Results.Content(body, "application/json", statusCode: (int)status);
        }
        catch (HubNotEnrolledException error)
        {
            // Returns 503 with the exception message as a JSON error field.
            return Results.Json(new { error = error.Message }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Relays only the caller's allowed query parameters, in the caller's
    /// own order.
    /// </summary>
    private static string QueryString(HttpRequest request, Func<string, bool> allowed) =>
        QueryString(request.Query.Where(q => allowed(q.Key))
                            .ToDictionary(q => q.Key, q => q.Value.ToString()));

    /// <summary>
    /// Parameters in order, empty values dropped, keys and values escaped;
    /// an empty string when nothing is left.
    /// </summary>
    internal static string QueryString(IReadOnlyDictionary<string, string> values)
    {
        // Repeated keys arrive comma-joined by StringValues, so tags=a&tags=b becomes
        // "tags=a%2Cb"; from=&to=5 keeps only "to=5".
        var parts = values.Where(v => !string.IsNullOrEmpty(v.Value))
                          .Select(v => Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value))
                          .ToList();
        // With nothing left, the path is relayed with no trailing "?".
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }
}
