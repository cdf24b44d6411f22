using BrineZo.Core.Settings;

namespace BrineZo.Meters;

/// <summary>How a claim ended, and the meter to add when it was claimed.</summary>
public sealed record ClaimResult(ClaimOutcome Outcome, MeterEntry? Meter = null);
