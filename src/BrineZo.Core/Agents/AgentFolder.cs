namespace BrineZo.Core.Agents;

/// <summary>Reads a folder of drop-off session files, and removes the leftovers.</summary>
public static class AgentFolder
{
    public sealed record Scan(IReadOnlyList<AgentSession> Sessions, int Deleted);

    /// <summary>
    /// Dot-named files older than this are removed without being read.
    /// </summary>
    private static readonly TimeSpan Leftover = TimeSpan.FromMinutes(10);

    /// <summary>How many session files a scan reads. Files are read newest first, so past this the
    /// older ones are left unread.</summary>
    public const int MaxFiles = 256;

    /// <summary>How many file names a scan will look at at all, so a folder stuffed with files can't
    /// make a scan slow.</summary>
    public const int MaxEntries = 16384;

    /// <param name="tidy">Whether to remove the leftover files. A caller that only needs the sessions
    /// asks for fewer of the slowest calls there are.</param>
    public static Scan Read(string folder, DateTimeOffset now, bool tidy = true)
    {
        var deleted = 0;
        var sessions = new List<AgentSession>();
        List<(FileInfo File, DateTimeOffset Write)> candidates;
        int seen;
        // The one operation a file is ever touched by, so nothing below can skip it — and not
        // tidying is a promise kept everywhere, not something each call site has to remember.
        int Delete(FileInfo file)
        {
            if (!tidy)
                return 0;
            try
            {
                file.Delete();
                return 1;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // One that won't go stays.
                return 0;
            }
        }
        try
        {
            var directory = new DirectoryInfo(folder);
            // A missing, linked or junctioned folder gives an empty scan and nothing is deleted.
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint) || directory.LinkTarget is not null)
                return new Scan(sessions, 0);
            // Newest first, so the files read are the freshest ones.
            var files = directory.EnumerateFiles("*", new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).Where(f => AgentProtocol.IsHelperFileName(f.Name)).Take(MaxEntries);
            // A file whose write time can't be read gets MinValue, so it sorts last and looks old
            // enough to drop.
            candidates = files.Select(f => (File: f, Write: SafeWriteTime(f))).OrderByDescending(e => e.Write).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return new Scan(sessions, 0);
        }
        seen = 0;
        foreach (var (file, write) in candidates)
        {
            var name = file.Name;
            // Reparse-point files are skipped here, so they are never read or deleted.
            if (!AgentProtocol.IsHelperFileName(name) || file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                continue;
            // Dot-named files are never read as sessions; they only age out.
            if (name.StartsWith('.'))
            {
                if (now - write > Leftover)
                    deleted += Delete(file);
                continue;
            }
            // Past MaxFiles a file is not read and falls into the unreadable path below.
            AgentSession? session = seen < MaxFiles ? ReadOne(file) : null;
            if (session is null)
            {
                // Unreadable past DropAfter means the session is gone.
                if (now - write > AgentRules.DropAfter)
                    deleted += Delete(file);
                continue;
            }
            // Only files that parse count toward MaxFiles.
            seen++;
            // A time in the future is clock confusion, not a session — it's clamped to now.
            var lastSeen = session.LastUpdate < write ? session.LastUpdate : write;
            session = session with { LastUpdate = lastSeen > now ? now : lastSeen };
            if (AgentRules.ShouldDrop(session, now))
                deleted += Delete(file);
            else
                sessions.Add(session);
        }
        return new Scan(sessions, deleted);
    }

    /// <summary>One .json file as a session — null when it isn't one, far too big, or isn't named like itself.</summary>
    private static AgentSession? ReadOne(FileInfo file)
    {
        const int maxFileBytes = AgentProtocol.MaxFileBytes;
        // Empty files are rejected as well as oversize ones; both are cheap checks before opening
        // the file.
        if (!file.Name.EndsWith(".json", StringComparison.Ordinal) || file.Length > maxFileBytes || file.Length == 0)
            return null;
        var bytes = ReadSmall(file.FullName, maxFileBytes);
        var parsed = bytes is null ? null : AgentProtocol.Parse(bytes);
        if (parsed is null ||
            !string.Equals(file.Name, AgentProtocol.FileName(parsed.Tool, parsed.Session), StringComparison.Ordinal))
            return null;
        return new AgentSession(parsed.Tool, parsed.Session, parsed.State, parsed.At);
    }

    /// <summary>A small file read in full, opened sharing read, write and delete so it never locks out
    /// the processes writing the very files it's reading.
    /// Returns null past <paramref name="max"/>, on a directory, device or reparse point, on a read that
    /// comes up short or runs long, or on an I/O failure.</summary>
    public static byte[]? ReadSmall(string path, int max)
    {
        try
        {
            var info = new FileInfo(path);
            const FileAttributes nonFile = FileAttributes.Directory | FileAttributes.Device | FileAttributes.ReparsePoint;
            if (!info.Exists || (info.Attributes & nonFile) != 0)
                return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                                              FileShare.Read | FileShare.Write | FileShare.Delete);
            // Length needs a seekable stream; the size is checked again after opening because the
            // file may have changed since FileInfo.
            if (!stream.CanSeek || stream.Length > max)
                return null;
            var bytes = new byte[stream.Length];
            var at = 0;
            int read;
            while (at < bytes.Length && (read = stream.Read(bytes, at, bytes.Length - at)) > 0)
                at += read;
            // The extra ReadByte catches a file that grew after Length was taken; a short read
            // means it shrank.
            return at == bytes.Length && stream.ReadByte() == -1 ? bytes : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static DateTimeOffset SafeWriteTime(FileInfo file)
    {
        try
        {
            return new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // MinValue makes the file look as old as possible.
            return DateTimeOffset.MinValue;
        }
    }

    /// <summary>The whole folder, after its owner uninstalls. Gone already is fine, and so is anything
    /// that won't go.</summary>
    public static void DeleteAll(string folder)
    {
        try
        {
            var directory = new DirectoryInfo(folder);
            if (!directory.Exists)
                return;
            // A junction says where to go — deleting through it would delete what it points at.
            if (directory.Attributes.HasFlag(FileAttributes.ReparsePoint))
                directory.Delete();
            else
                directory.Delete(true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }
}
