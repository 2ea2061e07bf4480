using System.Text.Json;
using Microsoft.Extensions.Hosting;
using ModelContextProtocol;

namespace Alnorel.QMonitor.Hub;

/// <summary>Time of the last successful poll and the new issues not acknowledged yet.</summary>
public sealed record IssueWatchState(DateTime? LastPollUtc, IReadOnlyList<JsonElement> Pending);

/// <summary>
/// Polls the open issues of every organization the hub reads. The first successful poll is the baseline;
/// an open issue seen for the first time after it is queued until it is acknowledged.
/// </summary>
public class IssueWatcher(CentralClient central, HubOptions options, ILogger<IssueWatcher> logger) : BackgroundService
{
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly HashSet<Guid> _seen = [];
    private readonly List<(Guid Id, JsonElement Issue)> _pending = [];
    private DateTime? _lastPollUtc;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await PollAsync(stoppingToken);
            }
            catch (Exception error) when (error is HubNotEnrolledException or HttpRequestException or McpException or JsonException
                                              || (error is TaskCanceledException && !stoppingToken.IsCancellationRequested))
            {
                logger.LogWarning("Issue watch failed, retrying in {Seconds} s: {Message}", options.IssuePollSeconds, error.Message);
            }
            await Task.Delay(TimeSpan.FromSeconds(options.IssuePollSeconds), stoppingToken);
        }
    }

    /// <summary>Polls once now and returns the state after it.</summary>
    public async Task<IssueWatchState> PollAsync(CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var open = new List<JsonElement>();
            foreach (var organization in Parse(await central.CallCentralToolAsync("hub_list_organizations", new Dictionary<string, object?>(), ct)))
                open.AddRange(Parse(await central.CallCentralToolAsync("hub_list_open_issues", new Dictionary<string, object?>
                {
                    ["top"] = 200,
                    ["organization"] = organization.GetProperty("name").GetString()
                }, ct)));

            foreach (var issue in open)
            {
                var id = issue.GetProperty("issue_id").GetGuid();
                if (_seen.Add(id) && _lastPollUtc is not null)
                    _pending.Add((id, issue));
            }
            _lastPollUtc = DateTime.UtcNow;
            return new(_lastPollUtc, _pending.Select(p => p.Issue).ToList());
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Removes the given issues from the queue and returns the ids that were in it.</summary>
    public async Task<IReadOnlyList<Guid>> AcknowledgeAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        await _lock.WaitAsync(ct);
        try
        {
            var removed = _pending.Where(p => ids.Contains(p.Id)).Select(p => p.Id).ToList();
            _pending.RemoveAll(p => removed.Contains(p.Id));
            return removed;
        }
        finally
        {
            _lock.Release();
        }
    }

    // A central answer that is not a JSON array, such as a tool error text, throws JsonException.
    private static JsonElement[] Parse(string json) => JsonSerializer.Deserialize<JsonElement[]>(json)!;
}
