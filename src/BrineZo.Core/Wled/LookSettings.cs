using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Wled;

/// <summary>An 8-bit colour.</summary>
public readonly record struct Rgb(byte R, byte G, byte B)
{
    public static Rgb Hex(string text)
    {
        // Every leading '#' is removed, so "F0C850", "#F0C850" and "##F0C850" all parse, and a
        // null text throws before any check.
        var t = text.TrimStart('#');
        // The length is checked after trimming and must be exactly six. Non-hex digits get past
        // this check and make byte.Parse throw a FormatException.
        if (t.Length != 6) throw new System.FormatException($"Colour must be #RRGGBB, got '{text}'.");
        return new Rgb(
            byte.Parse(t[..2], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(t.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            byte.Parse(t[4..], NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Channels are written as JSON numbers 0–255. For example, Gold (F0C850) becomes [240,200,80].
    /// </summary>
    public JsonArray ToJson() => [(int)R, (int)G, (int)B];
}

/// <summary>
/// The display look: colours, brightness, names and the non-level displays
/// (accent light, flash).
/// </summary>
public sealed record LookSettings
{
    public static readonly Rgb Gold = Rgb.Hex("F0C850");
    public static readonly Rgb SoftWhite = Rgb.Hex("F3EAD8");

    /// <summary>One colour per star. Used when a face has no rear override.</summary>
    public IReadOnlyList<Rgb> StarColors { get; init; } = [Gold, Gold, Gold, Gold, Gold, Gold];

    public bool AccentLight { get; init; } = true;

    public Rgb LipColor { get; init; } = SoftWhite;
    public Rgb FlashColorA { get; init; } = Rgb.Hex("FF3B55");
    public Rgb FlashColorB { get; init; } = Rgb.Hex("4A83FF");
    public double FlashPerSecond { get; init; } = 2;

    /// <summary>
    /// Glide seconds for fades; 0 is a snap.
    /// </summary>
    public double FadeSeconds { get; init; } = 0.3;

    public int BrightnessPercent { get; init; } = 40;

    /// <summary>
    /// Colours for the card turned away from the viewer.
    /// Absent = both faces show the set above.
    /// </summary>
    public FaceLook? Rear { get; init; }

    public IReadOnlyList<string> Names { get; init; } = LevelLabels.Default.PresetNames;

    /// <summary>The look for the face toward the viewer (0) or the back of the card (1).</summary>
    public FaceLook Face(int face) => face > 0 && Rear is { } r ? r : new FaceLook(StarColors, LipColor);
}

/// <summary>One card face's colours. <paramref name="StarColors"/> array order = star number.</summary>
public sealed record FaceLook(IReadOnlyList<Rgb> StarColors, Rgb LipColor);
