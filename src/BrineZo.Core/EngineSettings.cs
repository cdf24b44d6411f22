using BrineZo.Core;

namespace BrineZo.Core;

/// <summary>The engine's configuration, minus the live knobs that keep their own mutable state.</summary>
public sealed record EngineSettings
{
    /// <summary>Level → color(s); <see cref="LevelMap.Default"/> unless set.</summary>
    public LevelMap Map { get; init; } = LevelMap.Default;

    /// <summary>How simultaneous signals resolve: <see cref="CombineMode.Ranked"/>
    /// or <see cref="CombineMode.HighestWins"/>.</summary>
    public CombineMode CombineMode { get; init; }

    /// <summary>Priority order by source, most important first.
    /// <see cref="Combiner.DefaultRanking"/> unless set.</summary>
    public IReadOnlyList<SourceId> Ranking { get; init; } = Combiner.DefaultRanking;

    /// <summary>Whether a signal's cooldown waits out the current activation or runs
    /// from publish time.</summary>
    public HoldMode HoldMode { get; init; }

    /// <summary>Default cooldown for signals whose source has no recommendation.</summary>
    public TimeSpan HoldDuration { get; init; } = TimeSpan.FromMinutes(60);

    /// <summary>How long a camera spike displays before fading into a hold;
    /// <see langword="null"/> holds indefinitely.</summary>
    public TimeSpan? CameraFlashFor { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>Status the displayed level fades back to after a camera spike.</summary>
    public Status AfterCameraFlash { get; init; } = Status.InAMeeting;

    /// <summary>Duration applied when a manual status is published without one;
    /// <see langword="null"/> stays until replaced.</summary>
    public TimeSpan? ManualFlashFor { get; init; }
}
