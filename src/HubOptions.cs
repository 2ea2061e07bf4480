namespace Alnorel.QMonitor.Hub;

/// <summary>Settings of the "Hub" section; a fresh instance holds the defaults.</summary>
public class HubOptions
{
    /// <summary>Base address of the central QMonitor service.</summary>
    public string ApiUrl { get; set; } = "http://localhost:5080";

    /// <summary>Loopback port of <c>qmonitorhub serve</c>.</summary>
    public int Port { get; set; } = 5090;

    /// <summary>Seconds between two polls of the open issues by <see cref="IssueWatcher"/>.</summary>
    public int IssuePollSeconds { get; set; } = 300;
}
