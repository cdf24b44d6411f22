using System.IO;
using System.Text.RegularExpressions;

namespace BrineZo.Sources.Online.Teams;

/// <summary>
/// Reads the presence Teams has, from its own log.
///
/// Availabilities: Offline, Away, BeRightBack, Available, Busy, DoNotDisturb.
/// </summary>
public sealed partial class TeamsLogReader(string folder)
{
    /// <summary>Where the Teams app keeps its logs for the current user.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Packages", "MSTeams_8wekyb3d8bbwe", "LocalCache", "Microsoft", "MSTeams", "Logs");

    /// <summary>Reads whatever was appended since the last call and returns the latest
    /// availability seen in the log, or null when no status has been read yet.
    /// The caller polls, so rotation and truncation work without anyone asking.</summary>
    public string? Poll()
    {
        try
        {
            var newest = Newest();
            // No log file: the last known availability stands.
            if (newest is null) return Availability;
            if (!string.Equals(newest.FullName, _file, StringComparison.OrdinalIgnoreCase))
            {
                // True only for the first file this reader sees. A later new file is read from its
                // start.
                var firstLook = _file is null;
                _file = newest.FullName;
                _partial = "";
                if (firstLook)
                {
                    // First look at the log: read the tail for the latest status
                    var length = LengthOf(newest.FullName);
                    // For a 3 MB file, reading starts at 3,145,728 - 524,288 = 2,621,440.
                    _offset = Math.Max(0, length - TailBytes);
                    if (ReadNew(length) is null)
                    {
                        // Nothing in the newest file's tail yet: fall back to the previous file's tail
                        var other = Previous(newest);
                        if (other is not null)
                        {
                            var otherLength = LengthOf(other.FullName);
                            // The previous file only supplies a status. _file and _offset stay on
                            // the newest file.
                            Availability = LastIn(ReadRange(other.FullName, Math.Max(0, otherLength - TailBytes), otherLength))
                                ?? Availability;
                        }
                    }
                    return Availability;
                }
                _offset = 0;    // a brand new file: every line in it is new
            }

            var current = LengthOf(_file);
            // The file got shorter, so it was rewritten and is read again from the beginning.
            if (current < _offset)
            {
                _offset = 0;    // truncated in place
                _partial = "";
            }
            if (current > _offset) ReadNew(current);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return Availability;
    }

    /// <summary>Whether the log folder exists.</summary>
    public bool FolderExists => Directory.Exists(folder);

    /// <summary>The availability a single log line reports, or null.</summary>
    public static string? Parse(string line)
    {
        // A cheap substring test, so the regex runs only on lines that carry the crumb.
        if (!line.Contains(Crumb, StringComparison.Ordinal)) return null;
        try
        {
            var match = AvailabilityPattern().Match(line);
            // Unknown words after "availability: " are ignored.
            return match.Success && Known.Contains(match.Groups[1].Value) ? match.Groups[1].Value : null;
        }
        catch (RegexMatchTimeoutException) { return null; }
    }

    /// <summary>Reads what was added since the last pass and hands back the last availability in it.</summary>
    string? ReadNew(long length)
    {
        // With 5 MB appended, only the last 2 MB are read. The partial line no longer adjoins, so
        // it is dropped.
        if (length - _offset > MaxReadBytes)
        {
            // Too much to read: skip to the newest part
            _offset = length - MaxReadBytes;
            _partial = "";
        }
        // The held partial line goes first, so a line split across two polls parses whole.
        var text = _partial + ReadRange(_file!, _offset, length);
        _offset = length;

        // Keep a trailing partial line for the next pass
        var lastBreak = text.LastIndexOf('\n');
        // With no newline at all, everything read is held back as a partial line.
        _partial = lastBreak < 0 ? text : text[(lastBreak + 1)..];
        if (_partial.Length > 64 * 1024) _partial = "";     // never line-worthy
        var complete = lastBreak < 0 ? "" : text[..lastBreak];
        var found = LastIn(complete);
        // A pass with no status keeps the earlier availability.
        if (found is not null) Availability = found;
        return found;
    }

    static string? LastIn(string text)
    {
        string? last = null;
        foreach (var line in text.Split('\n'))
        {
            var status = Parse(line);
            if (status is not null) last = status;
        }
        return last;
    }

    // Teams holds this file open for writing; sharing everything is what lets us read it
    static string ReadRange(string path, long from, long to)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        stream.Seek(from, SeekOrigin.Begin);
        // Capped at MaxReadBytes, so the int cast always fits.
        var bytes = new byte[(int)Math.Max(0, Math.Min(to - from, MaxReadBytes))];
        var filled = 0;
        while (filled < bytes.Length)
        {
            var got = stream.Read(bytes, filled, bytes.Length - filled);
            // If the file holds less than the range, only what was read is decoded.
            if (got == 0) break;
            filled += got;
        }
        return System.Text.Encoding.UTF8.GetString(bytes, 0, filled);
    }

    FileInfo[] Files() => Directory.Exists(folder)
        ? new DirectoryInfo(folder).GetFiles("MSTeams_*.log").OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray()
        : [];

    static long LengthOf(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return stream.Length;
    }

    FileInfo? Newest() => Files().LastOrDefault();

    FileInfo? Previous(FileInfo newest) => Files()
        .LastOrDefault(f => !string.Equals(f.FullName, newest.FullName, StringComparison.OrdinalIgnoreCase));

    public const int TailBytes = 512 * 1024;
    public const int MaxReadBytes = 2 * 1024 * 1024;
    public static readonly IReadOnlySet<string> Known = new HashSet<string>(StringComparer.Ordinal)
    {
        "Offline", "Away", "BeRightBack", "Available", "Busy", "DoNotDisturb"
    };

    string? _file;
    long _offset;
    string _partial = "";

    /// <summary>The availability shown in the current file, or in the previous one once a new file has none yet.</summary>
    public string? Availability { get; private set; }

    /// <summary>Per-line crumb: the pattern below is only worth running on lines that carry it.</summary>
    const string Crumb = "UserDataCrossCloudModule";

    [GeneratedRegex(@"availability: (\w+)", RegexOptions.CultureInvariant, 100)]
    private static partial Regex AvailabilityPattern();
}
