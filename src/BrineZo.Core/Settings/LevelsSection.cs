namespace BrineZo.Core.Settings;

using System.Collections.Generic;

/// <summary>How to collapse per-source yes/no into one level, and how much to trust each source.</summary>
public sealed record LevelsSection
{
    /// <summary>Per source id: a fixed <see cref="Status"/>, or "auto" (null).</summary>
    public IReadOnlyDictionary<string, Status?> Overrides { get; init; } = new Dictionary<string, Status?>();

    /// <summary>How to collapse per-source busy into one level (<see cref="BrineZo.Core.CombineMode"/>). <c>Ranked</c> ranks by <see cref="Ranking"/>.</summary>
    public CombineMode CombineMode { get; init; }

    /// <summary>Source ids in <c>Ranked</c> tile-color priority order (first = wins). Defaults to
    /// <see cref="Combiner.DefaultRanking"/>.</summary>
    public IReadOnlyList<SourceId> Ranking { get; init; } = Combiner.DefaultRanking;
}
