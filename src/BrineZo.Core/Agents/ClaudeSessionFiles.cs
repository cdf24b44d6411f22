namespace BrineZo.Core.Agents;

/// <summary>How many Claude Code sessions are working right now, judged by how recently the session
/// transcripts they leave in the configuration folder were written.
/// Counts files rather than reading them.</summary>
public static class ClaudeSessionFiles
{
    public const int MaxProjects = 4096;

    /// <summary>How many transcript files a count will look at before it stops.</summary>
    public const int MaxFiles = 50_000;

    /// <summary>The configuration folder: $CLAUDE_CONFIG_DIR when that's set and not blank, else
    /// <c>.claude</c> under the profile. Taken as written, trimmed, not expanded.</summary>
    public static string ConfigFolder(Func<string, string?>? env = null, string? home = null)
    {
        // The env and home arguments stand in for the process environment and profile when they
        // are supplied.
        var read = env ?? Environment.GetEnvironmentVariable;
        var configured = read("CLAUDE_CONFIG_DIR");
        return !string.IsNullOrWhiteSpace(configured)
            ? configured.Trim()
            : Path.Combine(home ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude");
    }

    /// <summary>Sessions in there written within <see cref="AgentRules.SessionFileActive"/> of <paramref name="now"/> —
    /// capped at <paramref name="maxFiles"/> files looked at.</summary>
    public static int CountWorking(string claudeFolder, DateTimeOffset now, int maxFiles = MaxFiles)
    {
        var count = 0;
        var visited = 0;
        try
        {
            var projects = new DirectoryInfo(Path.Combine(claudeFolder, "projects"));
            if (!projects.Exists)
                return 0;
            var walk = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = true };
            // Newest projects first, so the cap on files reaches the busiest ones.
            foreach (var project in projects.EnumerateDirectories("*", walk)
                                            .Where(p => !p.Attributes.HasFlag(FileAttributes.ReparsePoint))
                                            .OrderByDescending(p => p.LastWriteTimeUtc).Take(MaxProjects).ToList())
                foreach (var file in project.EnumerateFiles("*.jsonl", walk))
                    {
                        // Names that aren't clean ids are skipped and do not count against
                        // maxFiles.
                        if (!AgentProtocol.IsCleanId(Path.GetFileNameWithoutExtension(file.Name)))
                            continue;
                        // Past maxFiles transcripts the count stops where it is.
                        if (visited++ >= maxFiles)
                            return count;
                        // A write time in the future gives a negative span, so it counts as
                        // active.
                        if (now - new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero) <= AgentRules.SessionFileActive)
                            count++;
                    }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A folder that can't be read counts what was seen so far, not a round that fails upward.
        }
        // A count cut short by the cap or a read error still returns the sessions seen so far.
        return count;
    }

}
