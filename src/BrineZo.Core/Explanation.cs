namespace BrineZo.Core;

/// <summary>
/// One source's contribution to the current state: which of its cues fired,
/// the level it asked for, and whether it won the combine.
/// </summary>
public sealed record SourceExplanation(
    SourceId Source,
    IReadOnlyList<ActiveSignal> Signals,
    Status? Level,
    bool Won);

/// <summary>
/// A complete trace of which source won, from which cues, and why.
/// </summary>
public sealed record Explanation(
    Status Shown,
    EngineMode Mode,
    Status? ManualLevel,
    HoldMode HoldMode,
    DateTimeOffset? HoldEndsAt,
    CombineMode CombineMode,
    IReadOnlyList<SourceExplanation> Sources)
{
    /// <summary>
    /// Reports the first source marked Won in list order; null when Sources is empty or none won.
    /// </summary>
    public SourceId? Winner => Sources.FirstOrDefault(s => s.Won)?.Source;
    /// <summary>
    /// Not a constructor parameter, so it stays null unless set in an initializer.
    /// </summary>
    public DateTimeOffset? FlashEndsAt { get; init; }
    public bool CameraOn { get; init; }
}
