namespace BrineZo.Core.Settings;

using System.Collections.Generic;

/// <summary>Hold / auto-escalate, plus the flash (0 disables it).</summary>
public sealed record HoldSection
{
    /// <summary>How an escalation ends.</summary>
    public HoldMode Mode { get; init; }

    /// <summary>Minutes the hold lasts in <c>ForDuration</c>.</summary>
    public int DurationMinutes { get; init; } = 60;
    /// <summary>Flash length in seconds, one of <see cref="FlashSecondsChoices"/>; 0 = off.</summary>
    public int FlashSeconds { get; init; }

    /// <summary>The quantized values for <see cref="FlashSeconds"/>: off, then 1, 5, 15 minutes.</summary>
    public static IReadOnlyList<int> FlashSecondsChoices { get; } = [0, 60, 300, 900];
}
