namespace BrineZo.Core.Agents;

/// <summary>
/// How agent sessions turn into counts and signals: when a session counts as working or waiting,
/// and when its file is a leftover to remove.
/// </summary>
public static class AgentRules
{
    /// <summary>A Claude Code transcript written this recently belongs to a session that is working.</summary>
    public static readonly TimeSpan SessionFileActive = TimeSpan.FromMinutes(2);

    /// <summary>A session not heard from for this long is gone: its tool closed without saying so.</summary>
    public static readonly TimeSpan DropAfter = TimeSpan.FromHours(1);

    /// <summary>The levels stop at "6 or more" working.</summary>
    private const int MostWorking = 6;

    /// <summary>An ended session, or one silent for <see cref="DropAfter"/>, is removed.</summary>
    public static bool ShouldDrop(AgentSession session, DateTimeOffset now) =>
        session.State == AgentState.End || now - session.LastUpdate > DropAfter;

    /// <summary>The signals for a working count and whether anyone is waiting.</summary>
    public static IReadOnlyCollection<string> Signals(int working, bool anyWaiting)
    {
        var signals = new List<string>(2);
        if (working > 0)
            signals.Add(Signal.Agents.WorkingName(Math.Min(working, MostWorking)));
        if (anyWaiting)
            signals.Add(Signal.Agents.Waiting.Name);
        return signals;
    }

    /// <summary>
    /// The state a session counts as: a finished one waits for its person when
    /// <paramref name="waitingOnFinish"/> is set; one past <see cref="DropAfter"/> has ended.
    /// </summary>
    public static AgentState Effective(AgentSession session, DateTimeOffset now, bool waitingOnFinish)
    {
        if (ShouldDrop(session, now))
            return AgentState.End;
        return session.State == AgentState.Finished && waitingOnFinish ? AgentState.Waiting : session.State;
    }

    /// <summary>
    /// Working and waiting counts over all sessions and per tool. Each tool in
    /// <paramref name="heard"/> gets a row even with nothing counted, and <paramref name="fileCount"/>
    /// sessions, counted from Claude's own files, are added to Claude's working count.
    /// </summary>
    public static AgentSummary Summarize(IEnumerable<AgentSession> sessions, DateTimeOffset now, bool waitingOnFinish,
        ISet<string>? heard, int fileCount)
    {
        var byTool = new Dictionary<string, AgentCount>();
        foreach (var tool in heard ?? new HashSet<string>())
            byTool[tool] = default;
        foreach (var session in sessions)
        {
            var state = Effective(session, now, waitingOnFinish);
            var count = byTool.GetValueOrDefault(session.Tool);
            byTool[session.Tool] = state switch
            {
                AgentState.Working => count with { Working = count.Working + 1 },
                AgentState.Waiting => count with { Waiting = count.Waiting + 1 },
                _ => count,
            };
        }
        if (fileCount > 0)
        {
            var claude = byTool.GetValueOrDefault(AgentProtocol.ClaudeTool);
            byTool[AgentProtocol.ClaudeTool] = claude with { Working = claude.Working + fileCount };
        }
        return new AgentSummary(byTool.Values.Sum(c => c.Working), byTool.Values.Sum(c => c.Waiting), byTool);
    }
}
