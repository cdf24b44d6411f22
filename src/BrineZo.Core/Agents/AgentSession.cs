using System;
using System.Collections.Generic;

namespace BrineZo.Core.Agents;

/// <summary>
/// A single tracked agent session: the tool, the session id, its current
/// <see cref="State"/> and the time of its last update.
/// </summary>
public sealed record AgentSession(string Tool, string Session, AgentState State, DateTimeOffset LastUpdate);

/// <summary>Working/waiting counts for one key of <see cref="AgentSummary.ByTool"/>.</summary>
public readonly record struct AgentCount(int Working, int Waiting);

/// <summary>
/// The aggregate of all tracked sessions. <c>Signals</c> are derived from the working and
/// waiting counts; <c>Detail</c> is a short caption. <see cref="None"/> is the all-empty summary.
/// </summary>
public sealed record AgentSummary(int Working, int Waiting, IReadOnlyDictionary<string, AgentCount> ByTool)
{
    public static AgentSummary None { get; } = new(0, 0, new Dictionary<string, AgentCount>());

    /// <summary>
    /// Only whether any session is waiting reaches the signal rules, not how many; the working
    /// count passes through whole.
    /// </summary>
    public IReadOnlyCollection<string> Signals => AgentRules.Signals(Working, Waiting > 0);

    /// <summary>
    /// Zero counts are dropped from the caption: (2, 0) gives "2 working", (2, 1) gives "2 working,
    /// 1 waiting". Negative counts fall to the combined form.
    /// </summary>
    public string Detail => (Working, Waiting) switch
    {
        (0, 0) => "No sessions working",
        ( > 0, 0) => $"{Working} working",
        (0, > 0) => $"{Waiting} waiting",
        _ => $"{Working} working, {Waiting} waiting",
    };
}
