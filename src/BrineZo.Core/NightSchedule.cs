using BrineZo.Core.Settings;

namespace BrineZo.Core;

/// <summary>
/// The nightly office-off window: whether it is currently in effect, and what it
/// takes away.
/// </summary>
public static class NightSchedule
{
    /// <summary>
    /// True while <paramref name="now"/> falls in the window. The window may cross
    /// midnight. Equal From and To is treated as a window that is always closed.
    /// </summary>
    public static bool IsActive(NightSection night, DateTime localNow) =>
        IsActive(night, TimeOnly.FromDateTime(localNow));

    /// <inheritdoc cref="IsActive(NightSection, DateTime)"/>
    public static bool IsActive(NightSection night, TimeOnly now)
    {
        // Without the equality check, an equal From and To would fall into the wrap-around branch
        // below and make the window always open.
        if (!night.Enabled || night.From == night.To)
        {
            return false;
        }
        // For a window that crosses midnight, such as 22:00 to 06:00, 23:00 and 05:00 are inside
        // and 06:00 is outside. From is inclusive and To is exclusive.
        return night.From < night.To
            ? now >= night.From && now < night.To
            : now >= night.From || now < night.To;
    }

    /// <summary>
    /// The next time the window ends, after <paramref name="localNow"/>.
    /// </summary>
    public static DateTime EndsAt(NightSection night, DateTime localNow)
    {
        // This does not check whether the window is active or enabled; it only finds the next
        // occurrence of To.
        var end = localNow.Date + night.To.ToTimeSpan();
        // If To is 06:00 and it is 06:00 or later, the result is tomorrow at 06:00, so the
        // returned time is always strictly after localNow.
        return end > localNow ? end : end.AddDays(1);
    }

    /// <summary>
    /// What the window does to the indicator: whether to switch it off, and the
    /// brightness to show otherwise (capped by the dim level).
    /// </summary>
    public static NightEffect Effect(NightSection night, TimeOnly now, int brightnessPercent) =>
        !IsActive(night, now)
            ? new NightEffect(false, false, brightnessPercent)
            : night.Action switch
            {
                NightAction.Off => new NightEffect(true, true, brightnessPercent, night.Action),
                NightAction.Dim20 => new NightEffect(true, false,
                    Math.Min(brightnessPercent, 20), night.Action),
                NightAction.Dim50 => new NightEffect(true, false,
                    Math.Min(brightnessPercent, 50), night.Action),
                _ => new NightEffect(true, false, Math.Min(brightnessPercent, night.DimPercent), night.Action),
            };
}
