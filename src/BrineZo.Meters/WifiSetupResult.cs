namespace BrineZo.Meters;

/// <summary>
/// Equality compares both fields, so results with the same outcome and address are equal.
/// Address stays null when it is unknown.
/// </summary>
public sealed record WifiSetupResult(WifiSetupOutcome Outcome, string? Address = null);
