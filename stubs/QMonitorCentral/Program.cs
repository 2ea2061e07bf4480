// Stand-in for the central QMonitor service (not the real one): serves, on this machine, the endpoints and MCP
// tools that the hub calls, from in-memory state seeded from seed.json. The /portal routes stand in for the
// QMonitor portal, where a user approves or refuses a hub and revokes its key.
using QMonitorCentral;

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://localhost:5080");
var state = new CentralState(builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
builder.Services.AddSingleton(state);
builder.Services.AddHttpContextAccessor();
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new RelativeTimeConverter()));
builder.Services.AddMcpServer().WithHttpTransport(o => o.Stateless = true).WithTools<HubTools>();
var app = builder.Build();

// Every call but enrollment, the version and the portal needs a key that is known and not expired.
app.Use(async (context, next) =>
{
    var path = context.Request.Path;
    if ((path.StartsWithSegments("/api/v1") || path.StartsWithSegments("/mcp")) && !path.StartsWithSegments("/api/v1/hub/enrollment")
        && !path.StartsWithSegments("/api/v1/hub/version"))
    {
        if (state.Authenticate(context.Request.Headers["X-Api-Key"]) is not { } account)
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new { error = "Unknown, revoked or expired hub key." });
            return;
        }
        context.Items[typeof(Account)] = account;
    }
    try
    {
        await next();
    }
    catch (CentralException error) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = error.Status;
        await context.Response.WriteAsJsonAsync(new { error = error.Message });
    }
});

static Account Caller(HttpContext context) => (Account)context.Items[typeof(Account)]!;
IResult Snake(object value) => Results.Json(value, CentralState.Json);

app.MapGet("/api/v1/hub/version", () => new { version = state.Seed.LatestHubVersion });
app.MapPost("/api/v1/hub/enrollment/initiate", (EnrollmentRequest request) =>
    new { enrollmentCode = state.Initiate(request.ClientId, request.MachineName, request.WindowsUser) });
app.MapGet("/api/v1/hub/enrollment/status/{code:guid}", (Guid code) => state.Status(code));
app.MapPost("/portal/enrollments/{code:guid}/approve", (Guid code, string user) =>
{
    state.Decide(code, user, approve: true);
    return Results.Ok(new { approved = code, user });
});
app.MapPost("/portal/enrollments/{code:guid}/refuse", (Guid code) =>
{
    state.Decide(code, null, approve: false);
    return Results.Ok(new { refused = code });
});
app.MapDelete("/portal/keys/{key}", (string key) => state.Revoke(key) ? Results.NoContent() : Results.NotFound());

app.MapPost("/api/v1/hub/rotate", (HttpContext context) =>
{
    var (apiKey, expiresAt) = state.Rotate(context.Request.Headers["X-Api-Key"]!);
    return new { apiKey, expiresAt };
});
app.MapGet("/api/v1/hub/me", (HttpContext context) =>
{
    var account = Caller(context);
    return new { account.HubName, account.UserEmail, account.Organizations, expiresAt = state.ExpiresAt(context.Request.Headers["X-Api-Key"]!) };
});

app.MapGet("/api/v1/metrics/catalog", (HttpContext context, string? organization) =>
{
    state.Resolve(Caller(context), organization);
    return Snake(state.Seed.Catalog);
});
app.MapGet("/api/v1/metrics/instances", (HttpContext context, string? organization) =>
    state.Resolve(Caller(context), organization).Instances.Select(i => new Dictionary<string, string> { ["sql_instance"] = i.Name }));
app.MapGet("/api/v1/metrics/{measurement}", (HttpContext context, string measurement, string? organization) =>
{
    var organizationRead = state.Resolve(Caller(context), organization);
    lock (state.Sync)
    {
        var (rows, headers) = Metrics.Query(state, organizationRead, measurement, context.Request.Query);
        foreach (var (name, value) in headers)
            context.Response.Headers[name] = value;
        return Results.Json(rows);
    }
});
app.MapGet("/api/v1/metrics/{measurement}/tags/{tag}", (HttpContext context, string measurement, string tag, string? organization) =>
    Metrics.TagValues(state, state.Resolve(Caller(context), organization), measurement, tag).ToList());

// Reporting covers every organization that the key reads.
IEnumerable<Issue> Issues(HttpContext context, string? instance) => state.Readable(Caller(context))
    .SelectMany(o => o.Issues).Where(i => string.IsNullOrEmpty(instance) || string.Equals(i.Server, instance, StringComparison.OrdinalIgnoreCase))
    .ToList();
IEnumerable<Issue> OpenIn(HttpContext context, string? instance, string? from, string? to)
{
    var (start, end) = (Metrics.Time(from, "from"), Metrics.Time(to, "to"));
    return Issues(context, instance).Where(i => i.ClosedAt is null && (start is null || i.OpenedAt >= start) && (end is null || i.OpenedAt < end));
}

app.MapGet("/api/v1/reporting/instances", (HttpContext context) => Snake(state.Readable(Caller(context)).SelectMany(o => o.Instances.Select(i => new
{
    organization = o.Name, sql_instance = i.Name, i.Status, i.LastDataAt,
    seconds_since_last_data = (int)(DateTime.UtcNow - i.LastDataAt).TotalSeconds, i.Edition, i.Version, i.Tags, i.Groups,
}))));
app.MapGet("/api/v1/reporting/IssuesByPredicate", (HttpContext context, string? instance, string? from, string? to) =>
{
    lock (state.Sync)
        return Snake(OpenIn(context, instance, from, to).GroupBy(i => (i.Organization, Predicate: i.Predicate ?? "Manual", i.Severity))
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key.Predicate)
            .Select(g => new { g.Key.Organization, g.Key.Predicate, g.Key.Severity, count = g.Count() }).ToList());
});
app.MapGet("/api/v1/reporting/IssuesByTag", (HttpContext context, string? instance, string? from, string? to) =>
{
    lock (state.Sync)
        return Snake(OpenIn(context, instance, from, to).SelectMany(i => i.Tags).GroupBy(t => t)
            .OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => new { tag = g.Key, count = g.Count() }).ToList());
});
app.MapGet("/api/v1/reporting/DailyTrend", (HttpContext context, string? instance, string? from, string? to) =>
{
    var last = (Metrics.Time(to, "to") ?? DateTime.UtcNow).Date;
    var first = (Metrics.Time(from, "from") ?? last.AddDays(-29)).Date;
    if (last < first || (last - first).TotalDays > 400)
        throw new CentralException("to must not be before from, and the range at most 400 days.");
    lock (state.Sync)
    {
        var issues = Issues(context, instance).ToList();
        return Snake(Enumerable.Range(0, (int)(last - first).TotalDays + 1).Select(d => first.AddDays(d)).Select(day => new
        {
            date = day.ToString("yyyy-MM-dd"),
            opened = issues.Count(i => i.OpenedAt.Date == day),
            closed = issues.Count(i => i.ClosedAt?.Date == day),
        }).ToList());
    }
});

app.MapMcp("/mcp/hub");
app.Run();

record EnrollmentRequest(string ClientId, string MachineName, string WindowsUser);
