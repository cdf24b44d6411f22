using BrineZo.Core.Settings;

namespace BrineZo.Core;

/// <summary>
/// Night adjustment to the light: whether it applies, turns the meter off, and what brightness
/// percent to use, and the schedule's action behind it.
/// </summary>
public readonly record struct NightEffect(bool Active, bool MeterOff, int BrightnessPercent,
    NightAction Action = NightAction.Dim);
