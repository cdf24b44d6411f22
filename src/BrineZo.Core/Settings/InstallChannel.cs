namespace BrineZo.Core.Settings;

/// <summary>The installer-chosen update channel, seeded onto a FRESH settings file. The
/// package value never touches an already-loaded file; unknown values parse to null =
/// unchanged.</summary>
public static class InstallChannel {
    /// <summary>Case-insensitive parse; surrounding whitespace is trimmed; anything
    /// else is rejected.</summary>
    public static UpdateChannel? Parse(string? packageChannel) => packageChannel?.Trim().ToLowerInvariant() switch {
        "beta" => UpdateChannel.Beta, "stable" => UpdateChannel.Stable, _ => null,
    };

    /// <summary>Seed only a FRESH file: applies the package hint to the app settings,
    /// everything else returns <paramref name="load"/> unchanged.</summary>
    public static SettingsLoad Apply(SettingsLoad load, string? packageChannel)
        => load.Outcome is not SettingsLoadOutcome.Loaded
        && Parse(packageChannel) is { } ch
            ? load with { Settings = load.Settings with { App = load.Settings.App with { UpdateChannel = ch } } }
            : load;
}
