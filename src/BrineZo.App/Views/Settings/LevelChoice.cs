using BrineZo.App.Services;
using BrineZo.Core;

namespace BrineZo.App.Views.Settings;

/// <summary>One row of the level chooser: the rung it stands for and the text shown for it.</summary>
public sealed record LevelChoice(Status? Level, string Label)
{
    /// <summary>The chooser rows for the given rung names. The default names reuse the shared list.</summary>
    public static IReadOnlyList<LevelChoice> For(LevelLabels labels) =>
        ReferenceEquals(labels, LevelLabels.Default) && All != null
            ? All
            : BrineZo.Core.Settings.LevelRows.Choices.Select(l => new LevelChoice(l, Words.LevelChoice(l, labels))).ToList();
    /// <summary>The rung choices in the chooser's order, for the default rung names.</summary>
    public static IReadOnlyList<LevelChoice> All { get; } = For(LevelLabels.Default);
    /// <summary>A read-only label with no rung behind it.</summary>
    public static LevelChoice Mixed { get; } = new(null, "Mixed");
}

/// <summary>One source in an ordering, with the two flags that say whether its buttons are live.</summary>
public sealed record RankItem(SourceId Source, string Name, int Position, bool CanUp, bool CanDown);
