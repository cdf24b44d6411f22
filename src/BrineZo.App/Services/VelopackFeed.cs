/*
 * Finds a newer release on a channel, downloads it, and runs the package check on the downloaded
 * file before keeping it for installation. A package that fails is deleted and reported as an
 * UpdateRefusedException. A package that passes is stored with its manager, so ApplyOnExit and
 * ApplyAndRestart do nothing until a CheckAndDownloadAsync call has succeeded.
 */
using System.IO;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace BrineZo.App.Services;

/// <summary>
/// Velopack's feed. A folder named in <see cref="OverrideVariable"/> replaces the public feed.
/// </summary>
public sealed class VelopackFeed : IUpdateFeed
{
    public const string OverrideVariable = "BM_UPDATE_FEED_FOLDER";

    /// <summary>
    /// Built with no explicit channel and used only for IsInstalled.
    /// </summary>
    private readonly UpdateManager _installed = new(Source());
    private readonly UpdatePackageCheck _check = new(new AuthenticodeReader(), "Morgan Ellery");
    private UpdateManager? _manager;
    private UpdateInfo? _ready;

    public bool IsInstalled => _installed.IsInstalled;

    // Every call that can reach Velopack's locator: unpackaged or unset, it throws rather than
    // returning null, and an installed update flow must never throw at a user.
    public static string? InstalledChannel()
    {
        try
        {
            return VelopackLocator.IsCurrentSet && VelopackLocator.Current.CurrentlyInstalledVersion is not null
                ? VelopackLocator.Current.Channel
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<string?> CheckAndDownloadAsync(string channel, CancellationToken ct)
    {
        // A fresh manager for each call so the requested channel applies; it is kept only if its
        // package passes.
        var manager = new UpdateManager(Source(), new UpdateOptions { ExplicitChannel = channel });
        var info = await manager.CheckForUpdatesAsync();
        if (info is null) return null;
        await manager.DownloadUpdatesAsync(info, null, ct);

        var package = Path.Combine(VelopackLocator.Current.PackagesDir, info.TargetFullRelease.FileName);
        // The check unzips the package and reads signatures synchronously, so it runs on the
        // thread pool; the token can only cancel it before it starts.
        var verdict = await Task.Run(() => _check.Check(package), ct);
        if (!verdict.Ok)
        {
            try
            {
                // A failed delete is ignored so the refusal below is still thrown.
                File.Delete(package);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            throw new UpdateRefusedException(info.TargetFullRelease.Version.ToString(), verdict.Reason ?? "signature check failed");
        }

        // These are assigned only after a pass, so the apply methods never act on an unchecked
        // package.
        _manager = manager;
        _ready = info;
        return info.TargetFullRelease.Version.ToString();
    }

    private static IUpdateSource Source()
    {
        var folder = Environment.GetEnvironmentVariable(OverrideVariable);
        // An empty, relative or missing folder falls back to the web feed.
        return !string.IsNullOrEmpty(folder) && Path.IsPathFullyQualified(folder) && Directory.Exists(folder)
            ? new SimpleFileSource(new DirectoryInfo(folder))
            : new SimpleWebSource("https://updates.brinezo.example/windows/");
    }

    public void ApplyOnExit()
    {
        if (_manager is not null && _ready is not null)
            _manager.WaitExitThenApplyUpdates(_ready.TargetFullRelease, true, false);
    }

    public void ApplyAndRestart()
    {
        if (_manager is not null && _ready is not null)
            _manager.ApplyUpdatesAndRestart(_ready.TargetFullRelease);
    }
}
