using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace BrineZo.Sources.Windows;

/// <summary>
/// The answer from CapabilityAccessManager, done as a table: which apps
/// hold the camera or mic right now.
///
/// Presence, not activity: a record in use means the app's stream is open
/// now, whether it's delivering frames or not.
///
/// excluded is the user's opt-out list, passed in rather than read here: the
/// list lives in settings, this stays testable against a literal table.
///
/// A row whose exe isn't running is dropped: a killed app can stay "in use"
/// in the broker forever without this.
/// </summary>
public static partial class DeviceUsage
{
    /// <summary>
    /// OBS's exe names, matched against the last segment of an unpackaged
    /// record's id.
    /// </summary>
    private static readonly string[] ObsFileNames = ["obs64.exe", "obs32.exe", "obs.exe"];

    /// <summary>Word boundaries inside a PascalCase name.</summary>
    [GeneratedRegex("(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])")]
    private static partial Regex Words();

    /// <summary>
    /// Every app holding the device right now — every app, since a mic can
    /// be held by several call apps and browsers at once.
    /// excluded keys on <see cref="UsageRecord.Id"/>, so the opt-out can name
    /// an app that's closed right now.
    /// ignoreObs drops OBS; see <see cref="IsObs"/>.
    /// </summary>
    public static IReadOnlyList<DeviceUser> InUse(
        UsageSnapshot snapshot, IReadOnlySet<string> excluded, Func<string, bool> isRunning, bool ignoreObs = false)
        => snapshot.Records
            .Where(r => r.InUse && !excluded.Contains(r.Id) && (!ignoreObs || !IsObs(r)))
            // A row the broker still holds after its exe has closed. No exe
            // means packaged, so there's no process to prove gone and the
            // filter has nothing to do.
            .Where(r => r.ExePath is not { } path || isRunning(path))
            .Select(r => new DeviceUser(r.Id, DisplayName(r))).ToList();

    /// <summary>
    /// An unpackaged record whose id, after the last '#', '\' or '/', is one
    /// of OBS's exe names.
    /// </summary>
    public static bool IsObs(UsageRecord record)
    {
        // A packaged id is never an exe name, so packaged records are never OBS.
        if (record.Packaged) return false;
        var id = record.Id;
        // With no separator, LastIndexOfAny gives -1, so +1 takes the whole id; "a#b#obs64.exe"
        // gives "obs64.exe".
        var file = id[(id.LastIndexOfAny(['#', '\\', '/']) + 1)..];
        // Case is ignored, so "OBS64.EXE" matches.
        return ObsFileNames.Contains(file, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The readable name to show for a record.
    ///
    /// The broker gives no name, so: an unpackaged app reads its own exe's
    /// metadata for its description. A packaged record's id is
    /// "Publisher.Name_hash" and that prefix is the readable form already —
    /// parsing it keeps this static and synchronous.
    /// </summary>
    public static string DisplayName(UsageRecord record)
    {
        if (record.ExePath is { } path)
        {
            // Only errors from a missing, unreadable or malformed path fall back to the file name;
            // other exceptions propagate.
            try
            {
                // The exe's own description, as its maker spells it.
                if (File.Exists(path) &&
                    FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } name)
                    return name.Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A file going away between these two calls, say.
            }
            // No readable metadata, or the file is gone: the exe's name
            // beats hiding what's using the mic.
            return Path.GetFileNameWithoutExtension(path);
        }
        // Publisher.Name_hash: take the name before the hash, then the part
        // after the last dot, dropping the publisher.
        var prefix = record.Id.Split('_')[0];
        var dot = prefix.LastIndexOf('.');
        // A dot at the very end, or no dot, leaves the prefix whole rather than empty.
        if (dot >= 0 && dot < prefix.Length - 1)
            prefix = prefix[(dot + 1)..];
        // "Pub.VideoCallApp_x1" gives "VideoCallApp", then "Video Call App"; "HTTPServer" gives
        // "HTTP Server".
        return Words().Replace(prefix, " ").Trim();
    }

    /// <summary>
    /// Whether any process with this exe's name is running, as any user.
    /// </summary>
    public static bool IsRunning(string exePath)
    {
        // This matches by name alone: "C:\x\app.exe" looks for "app", so any running app.exe in
        // any folder counts.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath));
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            // Each Process holds a handle, and all of them are disposed even though only the count
            // is used.
            foreach (var process in processes)
                process.Dispose();
        }
    }
}
