namespace BrineZo.Core;

/// <summary>
/// Night adjustment to the light: whether it applies, turns the meter off, and what brightness
/// percent to use.
/// </summary>
public readonly record struct NightEffect(bool Active, bool MeterOff, int BrightnessPercent);
