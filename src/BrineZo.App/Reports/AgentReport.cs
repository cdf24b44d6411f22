namespace BrineZo.App.Reports;

/// <summary>Report on the local agent tools, their hook entries, and the number of sessions per state.</summary>
public sealed record AgentReport(
    bool Available,
    IReadOnlyList<AgentToolReport> Tools,
    IReadOnlyDictionary<string, int> SessionsByState,
    string? Note = null)
{
    /// <summary>
    /// Unavailable report with no tools and no session counts; only the note explains why.
    /// </summary>
    public static AgentReport NotAvailable(string note) => new(false, Array.Empty<AgentToolReport>(), new Dictionary<string, int>(), note);
}

public sealed record AgentToolReport(string Tool, string Mode, IReadOnlyList<string> HookEntries);
