/*
 * Resolves each active signal to a level through the map and drops those that resolve to nothing.
 * It then builds two results: one over every resolved level, and one that leaves out Camera levels
 * and the passed camera signals. HighestWins takes the maximum level. Ranked walks sources in
 * Order(ranking) and takes the maximum level of the first source that has any.
 */
using System.Collections;
namespace BrineZo.Core;

/// <summary>The default, user-reorderable source order.</summary>
public static class Combiner
{
    /// <summary>
    /// Sources left out here, such as Plugin, still rank, after these, through Order's enum
    /// fallback.
    /// </summary>
    public static IReadOnlyList<SourceId> DefaultRanking { get; } =
        [
            SourceId.Webcam, SourceId.TeamsLocal, SourceId.TeamsPresence,
            SourceId.Slack, SourceId.Microphone, SourceId.Calendar,
        ];

    public static CombineResult Combine(
        IEnumerable<SignalKey> active,
        LevelMap map,
        CombineMode mode,
        IReadOnlyList<SourceId> ranking,
        IReadOnlySet<SignalKey>? cameraSignals = null)
    {
        // cameraSignals: levels currently belonging to Camera mode — never
        // folded into Camera's own (self-referential) combine result.
        var resolved = active
            .Select(s => (Key: s, Level: map.Resolve(s)))
            .Where(x => x.Level is not null)
            .ToList();

        var all = resolved.Select(x => (x.Key.Source, x.Level!.Value)).ToList();
        // With cameraSignals null, only levels equal to Status.Camera are excluded.
        var external = resolved
            .Where(x => x.Level!.Value != Status.Camera && cameraSignals?.Contains(x.Key) != true)
            .Select(x => (x.Key.Source, x.Level!.Value)).ToList();

        return mode switch
        {
            CombineMode.HighestWins => new CombineResult(Highest(all), Highest(external)),
            CombineMode.Ranked => new CombineResult(FirstRanked(all, ranking), FirstRanked(external, ranking)),
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
    }

    /// <summary>
    /// An empty list gives null rather than letting Max throw.
    /// </summary>
    private static Status? Highest(List<(SourceId Source, Status Level)> mapped)
        => mapped.Count == 0 ? null : mapped.Max(x => x.Level);

    /// <summary>Non-Manual order: the user's ranking first, then enum fallback.</summary>
    public static IEnumerable<SourceId> Order(IReadOnlyList<SourceId> ranking)
        => ranking.Distinct().Concat(
            Enum.GetValues<SourceId>().Where(s => !ranking.Contains(s)));

    private static Status? FirstRanked(List<(SourceId, Status)> mapped, IReadOnlyList<SourceId> ranking)
    {
        foreach (var source in Order(ranking))
        {
            // With ranking [Slack, Webcam], a Slack level wins over a higher Webcam level.
            var here = mapped.Where(x => x.Item1 == source).ToList();
            if (here.Count > 0) return here.Max(x => x.Item2);   // a source's own signals still combine by max
        }

        // Reached only when no source in the order has a level, as with an empty list.
        return null;
    }
}
