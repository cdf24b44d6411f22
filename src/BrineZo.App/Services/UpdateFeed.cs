namespace BrineZo.App.Services;

/// <summary>
/// The source of updates the <see cref="Updater"/> checks and installs from.
/// </summary>
public interface IUpdateFeed
{
    /// <summary>Whether the app runs from an installed copy that can be updated.</summary>
    bool IsInstalled { get; }

    /// <summary>The version downloaded, or null when already current. Throws <see cref="UpdateRefusedException"/> for a release that fails verification.</summary>
    Task<string?> CheckAndDownloadAsync(string channel, CancellationToken ct);

    /// <summary>Installs the downloaded update once the app exits.</summary>
    void ApplyOnExit();

    /// <summary>Installs the downloaded update and restarts the app.</summary>
    void ApplyAndRestart();
}

/// <summary>
/// Carries the version so the Updater can name the refused release. Reason may be null, which
/// leaves the message ending after "refused:".
/// </summary>
public sealed class UpdateRefusedException(string version, string? reason)
    : Exception($"Update {version} refused: {reason}")
{
    public string Version { get; } = version;
    public string? Reason { get; } = reason;
}
