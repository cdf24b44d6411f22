namespace BrineZo.Core;

/// <summary>One row of the recent-signals trace.</summary>
public sealed record TraceEntry(
    DateTimeOffset At,
    Status Level,
    EngineMode Mode,
    SourceId? Source,
    string Signal,
    Status? HeldLevel,
    HoldMode HoldMode,
    DateTimeOffset? HoldEndsAt,
    string Night);
