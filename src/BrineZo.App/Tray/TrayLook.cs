using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Wled;

namespace BrineZo.App.Tray;

/// <summary>What the tray glyph draws. Two equal looks draw the same icon, so the icon is
/// redrawn only when the look changes.</summary>
/// <param name="Shown">The level the meters show.</param>
/// <param name="Color">The level's colour on the meter.</param>
/// <param name="Muted">No meter, or syncing paused: drawn faint.</param>
public sealed record TrayLook(Status Shown, Rgb Color, bool Muted)
{
    private static readonly Rgb Grey = new(0x9A, 0xA1, 0xAF);

    public static TrayLook From(AppSnapshot s)
    {
        var shown = s.Why.Shown;
        return new TrayLook(shown, ColorOf(s.ShownLook, shown), !s.HasMeter || s.Why.Mode == EngineMode.Paused);
    }

    /// <summary>The colour a level shows in a look; the flyout's chips use it too.</summary>
    public static Rgb ColorOf(Core.Settings.LookSection look, Status shown) => shown switch
    {
        Status.Off => Grey,
        Status.Camera => Rgb.Hex(look.FlashColors[0]),
        // Level n lights n stars; the colour of the top one lit names the level (Free: the first).
        _ => Rgb.Hex(look.StarColors[Math.Clamp((int)shown - 1, 0, look.StarColors.Count - 1)]),
    };
}
