namespace BrineZo.Core.Settings;

/// <summary>
/// Result of loading the settings. Bundles the resolved settings with the load outcome and,
/// when the settings file could not be used, the path of that file.
/// </summary>
public sealed record SettingsLoad(
    AppSettings Settings,
    SettingsLoadOutcome Outcome,
    string? BadFilePath = null);
