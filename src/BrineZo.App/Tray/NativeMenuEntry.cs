namespace BrineZo.App.Tray;

/// <summary>One line of the tray's native menu; <see cref="Separator"/> draws a rule.</summary>
/// <param name="Radio">Drawn with a round mark when <paramref name="Checked"/>, as one of a group.</param>
public sealed record NativeMenuEntry(int Id, string Text, bool Enabled, bool Checked, bool Radio)
{
    public static readonly NativeMenuEntry Separator = new(0, "", false, false, false);

    public bool IsSeparator => this == Separator;
}
