namespace BrineZo.Core.Settings;

/// <summary>One composite-or-solo settings row. <see cref="Id"/> is the derived
/// join key: the row's keys joined with <c>+</c>.</summary>
public sealed record LevelRow(string Group, string Label, IReadOnlyList<SignalKey> Keys, bool More = false) {
    /// <summary>
    /// Recomputed on every read; key order counts, so reordered keys give a different Id.
    /// </summary>
    public string Id => string.Join('+', Keys);
}

/// <summary>A row's resolved level for display.</summary>
public readonly record struct RowValue(Status? Level, bool Mixed);
