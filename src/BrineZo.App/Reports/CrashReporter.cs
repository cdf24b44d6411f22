using System.Globalization;
using BrineZo.App.Services;

namespace BrineZo.App.Reports;

/// <summary>
/// Writes what an unhandled exception says to a file, so a crash that ends the program can be
/// offered for a problem report on the next start. Files are named by the time they were
/// written (crash-… for those that ended the program, error-… for the rest).
/// </summary>
public sealed class CrashReporter
{
    private const string Stamp = "yyyyMMdd-HHmmss-fff";
    private const int Kept = 10;
    /// <summary>Names of the crash files already offered, one a line.</summary>
    private const string OfferedList = "offered.txt";

    private readonly TimeProvider _time;
    private readonly DateTimeOffset _started;
    private readonly object _lock = new();

    /// <summary>%LOCALAPPDATA%\BrineZo\crashes.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrineZo", "crashes");

    public CrashReporter(string folder, TimeProvider? time = null)
    {
        Folder = folder;
        _time = time ?? TimeProvider.System;
        _started = _time.GetUtcNow();
    }

    public string Folder { get; }

    /// <summary>Writes one crash file and keeps the newest ten. Never throws: it runs while the
    /// program is already failing.</summary>
    public void Write(Exception ex, string where, bool fatal)
    {
        try
        {
            var now = _time.GetUtcNow();
            var text = $"BrineZo {Diagnostics.AppVersion} · {Environment.OSVersion} · .NET {Environment.Version}\n" +
                       $"{now:yyyy-MM-dd HH:mm:ss.fff}Z · {where} · {(fatal ? "fatal" : "not fatal")}\n\n{ex}\n";
            lock (_lock)
            {
                Directory.CreateDirectory(Folder);
                var name = (fatal ? "crash-" : "error-") + now.UtcDateTime.ToString(Stamp, CultureInfo.InvariantCulture);
                var path = Path.Combine(Folder, name + ".txt");
                for (var n = 2; File.Exists(path); n++) path = Path.Combine(Folder, $"{name}-{n}.txt");
                File.WriteAllText(path, text);
                foreach (var old in All().SkipLast(Kept)) File.Delete(old);
            }
            Serilog.Log.Fatal(ex, "Unhandled exception ({Where}, fatal: {Fatal})", where, fatal);
        }
        catch (Exception)
        {
            // Nothing is left to tell it to.
        }
    }

    /// <summary>The newest crash that ended an earlier run and hasn't been offered yet, marked
    /// offered as it is returned; null when there is none.</summary>
    public string? TakeUnreported()
    {
        try
        {
            lock (_lock)
            {
                var offeredPath = Path.Combine(Folder, OfferedList);
                var offered = File.Exists(offeredPath) ? File.ReadAllLines(offeredPath).ToHashSet() : [];
                var crash = All().LastOrDefault(f => Path.GetFileName(f).StartsWith("crash-", StringComparison.Ordinal)
                    && TimeOf(f) < _started && !offered.Contains(Path.GetFileName(f)));
                if (crash is not null) File.AppendAllLines(offeredPath, [Path.GetFileName(crash)]);
                return crash;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The crash files a report carries: the newest five, oldest first.</summary>
    public IReadOnlyList<string> Files()
    {
        try { return All().TakeLast(5).ToList(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>When a crash file was written, read from its name; null for another name.</summary>
    public static DateTimeOffset? TimeOf(string file)
    {
        var name = Path.GetFileNameWithoutExtension(file);
        var dash = name.IndexOf('-');
        return dash > 0 && name.Length >= dash + 1 + Stamp.Length
            && DateTime.TryParseExact(name.AsSpan(dash + 1, Stamp.Length), Stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;
    }

    /// <summary>Every crash file, oldest first (the names sort by time).</summary>
    private IEnumerable<string> All() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.txt")
            .Where(f => TimeOf(f) is not null)
            .OrderBy(f => TimeOf(f))
            .ThenBy(f => f, StringComparer.Ordinal)
        : [];
}
