// Stand-in for the central QMonitor service (not the real one): the hub_* MCP tools at /mcp/hub, reading and
// changing the in-memory state.
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Server;

namespace QMonitorCentral;

[McpServerToolType]
public class HubTools(CentralState state, IHttpContextAccessor http)
{
    private static readonly string[] Severities = ["Critical", "High", "Medium", "Low"];

    private Account Account => (Account)http.HttpContext!.Items[typeof(Account)]!;

    [McpServerTool(Name = "hub_list_organizations"), Description("Organizations that the hub reads.")]
    public string ListOrganizations() => Run(() => state.Readable(Account).Select(o => new { o.Name, instances = o.Instances.Count }));

    [McpServerTool(Name = "hub_list_open_issues"), Description("Open issues, newest first.")]
    public string ListOpenIssues(string? serverName = null, int top = 50, string? organization = null) => Run(() =>
        (string.IsNullOrWhiteSpace(organization) ? state.Readable(Account) : [state.Resolve(Account, organization)])
        .SelectMany(o => o.Issues)
        .Where(i => i.ClosedAt is null && (string.IsNullOrEmpty(serverName) || string.Equals(i.Server, serverName, StringComparison.OrdinalIgnoreCase)))
        .OrderByDescending(i => i.OpenedAt).Take(Math.Clamp(top, 1, 200)).ToList());

    [McpServerTool(Name = "hub_get_issue"), Description("One issue and the rule that raised it.")]
    public string GetIssue(string issueId, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        var issue = Find(org, issueId);
        return new { issue, predicate = org.Predicates.FirstOrDefault(p => p.Code == issue.Predicate) };
    });

    [McpServerTool(Name = "hub_get_issue_context"), Description("30-day history of an issue and the rule's documentation.")]
    public string GetIssueContext(string serverName, string? clientDatabaseName, string alertCode, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        var history = org.Issues.Where(i => i.Predicate == alertCode && string.Equals(i.Server, serverName, StringComparison.OrdinalIgnoreCase)
                && (i.Database ?? "") == (clientDatabaseName ?? "") && i.OpenedAt >= DateTime.UtcNow.AddDays(-30))
            .OrderByDescending(i => i.OpenedAt).ToList();
        var predicate = org.Predicates.FirstOrDefault(p => p.Code == alertCode) ?? throw new CentralException($"Unknown rule '{alertCode}'.");
        return new { occurrences = history.Count, recurring = history.Count > 1, history, predicate };
    });

    [McpServerTool(Name = "hub_list_active_alerts"), Description("Enabled monitoring rules.")]
    public string ListActiveAlerts(string? organization = null) => Run(() =>
        state.Resolve(Account, organization).Predicates.Where(p => p.Enabled).ToList());

    [McpServerTool(Name = "hub_list_databases"), Description("Database inventory.")]
    public string ListDatabases(string? serverName = null, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        return org.Databases.Where(d => string.IsNullOrEmpty(serverName) || string.Equals(d.Server, serverName, StringComparison.OrdinalIgnoreCase))
            .Select(d => new { database = d, server = org.Instances.First(i => i.Name == d.Server) }).ToList();
    });

    [McpServerTool(Name = "hub_close_issue"), Description("Closes an open issue.")]
    public string CloseIssue(string issueId, string? notes = null, string? organization = null) => Run(() =>
    {
        var issue = Find(state.Resolve(Account, organization), issueId);
        if (issue.ClosedAt is not null)
            throw new CentralException($"Issue {issue.IssueId} is already closed.");
        (issue.ClosedAt, issue.ClosingNotes) = (DateTime.UtcNow, notes);
        return issue;
    });

    [McpServerTool(Name = "hub_create_issue"), Description("Creates a manual issue.")]
    public string CreateIssue(string title, string? description = null, string? serverName = null, string? databaseName = null,
        string? severity = null, string[]? tags = null, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        if (string.IsNullOrWhiteSpace(title) || title.Length > 250 || description?.Length > 500)
            throw new CentralException("The title is required and at most 250 characters, the description at most 500.");
        var server = serverName is null ? null : org.Instances.FirstOrDefault(i => string.Equals(i.Name, serverName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? throw new CentralException($"'{serverName}' is not a monitored instance of {org.Name}.");
        var database = databaseName is null ? null : org.Databases.FirstOrDefault(d => d.Server == server && string.Equals(d.Name, databaseName, StringComparison.OrdinalIgnoreCase))?.Name
            ?? throw new CentralException($"'{databaseName}' is not in the inventory of {serverName ?? "no instance"}.");
        var issue = new Issue
        {
            Organization = org.Name, Title = title, Description = description, Server = server, Database = database,
            Severity = severity is null ? "Medium" : Severities.FirstOrDefault(s => string.Equals(s, severity, StringComparison.OrdinalIgnoreCase))
                ?? throw new CentralException($"Severity is one of {string.Join(", ", Severities)}."),
            Tags = tags?.ToList() ?? [],
        };
        org.Issues.Add(issue);
        return issue;
    });

    [McpServerTool(Name = "hub_reopen_issue"), Description("Reopens a closed issue.")]
    public string ReopenIssue(string issueId, string? organization = null) => Run(() =>
    {
        var issue = Find(state.Resolve(Account, organization), issueId);
        if (issue.ClosedAt is null)
            throw new CentralException($"Issue {issue.IssueId} is open.");
        (issue.ClosedAt, issue.ClosingNotes) = (null, null);
        return issue;
    });

    [McpServerTool(Name = "hub_exclude_issue"), Description("Excludes the rule of an issue on a scope.")]
    public string ExcludeIssue(string issueId, bool byInstance = true, bool byDatabase = true, bool byObject = true, string? instanceTag = null,
        string? instanceGroup = null, bool closeIssues = false, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        var issue = Find(org, issueId);
        if (issue.Predicate is null)
            throw new CentralException("A manual issue has no rule to exclude.");
        var server = org.Instances.FirstOrDefault(i => i.Name == issue.Server);
        if (instanceTag is not null && server?.Tags.Contains(instanceTag) != true || instanceGroup is not null && server?.Groups.Contains(instanceGroup) != true)
            throw new CentralException($"The tag or group is not one of the issue's server: tags {string.Join(", ", server?.Tags ?? [])}, groups {string.Join(", ", server?.Groups ?? [])}.");
        var exclusion = new Exclusion(Guid.NewGuid(), issue.Predicate, byInstance ? issue.Server : null,
            byDatabase && !string.IsNullOrEmpty(issue.Database) ? issue.Database : null, byObject && !string.IsNullOrEmpty(issue.Object) ? issue.Object : null,
            instanceTag, instanceGroup, DateTime.UtcNow);
        org.Exclusions.Add(exclusion);
        var closed = closeIssues ? org.Issues.Where(i => i.ClosedAt is null && Matches(org, exclusion, i)).ToList() : [];
        foreach (var match in closed)
            (match.ClosedAt, match.ClosingNotes) = (DateTime.UtcNow, "Closed by exclusion " + exclusion.ExclusionId);
        return new { exclusion, closed_issues = closed.Select(i => i.IssueId) };
    });

    [McpServerTool(Name = "hub_list_exclusions"), Description("Exclusions of an organization.")]
    public string ListExclusions(string? organization = null) => Run(() => state.Resolve(Account, organization).Exclusions.ToList());

    [McpServerTool(Name = "hub_remove_exclusion"), Description("Removes an exclusion.")]
    public string RemoveExclusion(string exclusionId, string? organization = null) => Run(() =>
    {
        var org = state.Resolve(Account, organization);
        var exclusion = org.Exclusions.FirstOrDefault(e => e.ExclusionId.ToString() == exclusionId.Trim().ToLowerInvariant())
            ?? throw new CentralException($"Exclusion '{exclusionId}' not found in {org.Name}.");
        org.Exclusions.Remove(exclusion);
        return new { removed = exclusion.ExclusionId };
    });

    private static bool Matches(Organization org, Exclusion e, Issue i)
    {
        var server = org.Instances.FirstOrDefault(s => s.Name == i.Server);
        return i.Predicate == e.Predicate && (e.Server is null || e.Server == i.Server) && (e.Database is null || e.Database == i.Database)
            && (e.Object is null || e.Object == i.Object) && (e.InstanceTag is null || server?.Tags.Contains(e.InstanceTag) == true)
            && (e.InstanceGroup is null || server?.Groups.Contains(e.InstanceGroup) == true);
    }

    private static Issue Find(Organization org, string issueId) =>
        (Guid.TryParse(issueId, out var id) ? org.Issues.FirstOrDefault(i => i.IssueId == id) : null)
        ?? throw new CentralException($"Issue '{issueId}' not found in {org.Name}.");

    // One change or read at a time; a refusal becomes a tool error that carries its message.
    private string Run(Func<object> call)
    {
        try
        {
            lock (state.Sync)
                return JsonSerializer.Serialize(call(), CentralState.Json);
        }
        catch (CentralException error)
        {
            throw new McpException(error.Message);
        }
    }
}
