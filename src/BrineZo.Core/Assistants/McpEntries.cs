using System.Text.Json.Nodes;

namespace BrineZo.Core.Assistants;

/// <summary>Edits BrineZo's entry in an MCP client's config file — never anyone else's.</summary>
/// <remarks>
/// Keeping track of the command we wrote is what lets us know our own entry when we see it again;
/// without it, searching for tools called "brinezo" turns up anyone else's. Entries that look ours
/// but have another command are only fixed or replaced when told to — saying nothing never edits the
/// file. SamePath ignores letter case because Windows' file system does, so the same install can turn
/// up written two different ways.
/// </remarks>
public static class McpEntries
{
    public const string ServerName = "brinezo";

    public const string ExeName = "bm-mcp.exe";

    public const string Section = "mcpServers";

    /// <summary>The servers section — null when there's none (empty config). Anything other than an
    /// object throws: there's no sensible entry to return, and editing around it is never safe.</summary>
    public static JsonObject? Servers(JsonObject root)
    {
        switch (root[Section])
        {
            case JsonObject objects:
                return objects;
            // A section present with a JSON null value falls through to default and throws; only a
            // section that is absent altogether returns null.
            case null when !root.ContainsKey(Section):
                return null;
            default:
                throw new InvalidDataException($"{Section} isn't an object");
        }
    }

    /// <summary>The entry's command if it named a path, nothing otherwise.</summary>
    public static string? CommandOf(JsonNode? entry) => entry is JsonObject
        ? entry["command"] is JsonValue value && value.TryGetValue<string>(out var command) ? command : null
        : null;

    public static (McpEntryKind Kind, string? Command) Find(JsonObject root, IReadOnlyList<string> ourFolders)
    {
        var servers = Servers(root);
        // No section or no entry under our name reads as None, and a fresh entry may go in.
        if (servers is null || !servers.TryGetPropertyValue(ServerName, out var entry))
            return (McpEntryKind.None, null);
        var command = CommandOf(entry);
        // An entry whose command is missing, not a string, or not one of our paths reads as Other,
        // so it is left alone unless replace is asked for.
        return (IsOurCommand(command, ourFolders) ? McpEntryKind.Ours : McpEntryKind.Other, command);
    }

    /// <summary>A command that names a drive we can't see anything on — a UNC share or a device path. Our
    /// own program is never installed off one, but the path comes out of a config file that's no trust
    /// boundary, and touching a share path sends a request to that server.</summary>
    public static bool IsNetworkOrDevicePath(string path) =>
        path.Length >= 2 && (path[0] is '/' or '\\') && (path[1] is '/' or '\\');

    /// <summary>True when <paramref name="command"/> is a full path naming bm-mcp.exe right inside one of
    /// our own folders. Commands that use another program's name, are relative, or name another folder
    /// entirely all read as someone else's. An MCP entry's command isn't proof of anything — it's a
    /// string a config file happened to hold.</summary>
    public static bool IsOurCommand(string? command, IReadOnlyList<string> ourFolders)
    {
        // A relative command such as a bare "bm-mcp.exe" found through PATH never reads as ours;
        // only a full path naming the file in one of our folders does.
        if (string.IsNullOrWhiteSpace(command) || IsNetworkOrDevicePath(command) || !Path.IsPathFullyQualified(command))
            return false;
        var resolved = Canonical(command);
        if (resolved is null || !string.Equals(Path.GetFileName(resolved), ExeName, StringComparison.OrdinalIgnoreCase))
            return false;
        var folder = Path.GetDirectoryName(resolved);
        // The folder comes from the resolved path, so C:\Tools\..\BM\bm-mcp.exe matches an entry
        // for C:\BM.
        return ourFolders.Any(ours => SameFolder(ours, folder));
    }

    public static bool SameFolder(string? a, string? b)
    {
        var A = Canonical(a);
        var B = Canonical(b);
        // Trailing separators are trimmed first, so "C:\BM\" and "C:\BM" count as the same folder.
        return A is not null && B is not null &&
               string.Equals(Path.TrimEndingDirectorySeparator(A), Path.TrimEndingDirectorySeparator(B),
                             StringComparison.OrdinalIgnoreCase);
    }

    public static bool SamePath(string? a, string? b)
    {
        var A = Canonical(a);
        var B = Canonical(b);
        // Two missing or unusable paths never compare equal, so a missing command never matches an
        // absent target.
        return A is not null && B is not null && string.Equals(A, B, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The full path behind a command, or nothing when there isn't one to find.</summary>
    private static string? Canonical(string? path)
    {
        // The same gate as IsOurCommand, so a share or device path never reaches GetFullPath.
        if (string.IsNullOrWhiteSpace(path) || IsNetworkOrDevicePath(path) || !Path.IsPathFullyQualified(path))
            return null;
        try
        {
            // GetFullPath folds ".." and separators in the string alone; whether the file exists
            // does not matter.
            return Path.GetFullPath(path);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>A fresh entry running <paramref name="exe"/>, spelled the way <paramref name="style"/> wants.</summary>
    public static JsonObject NewEntry(string exe, McpEntryStyle style) => style == McpEntryStyle.ClaudeCode
        ? new JsonObject { ["type"] = "stdio", ["command"] = exe, ["args"] = new JsonArray(), ["env"] = new JsonObject() }
        : new JsonObject { ["command"] = exe };

    /// <summary>Writes our entry at <paramref name="root"/> — <paramref name="replace"/> to fix or
    /// swap one that's someone else's; otherwise nothing but a missing or stale one of ours is touched.
    /// Returns whether anything changed.</summary>
    public static bool Install(JsonObject root, string exe, McpEntryStyle style, bool replace,
                               IReadOnlyList<string> ourFolders,
                               Action<JsonNode?>? replaced = null)
    {
        var servers = Servers(root);
        // A config with no section gets an empty one; Find then reports None and a new entry is
        // written.
        if (servers is null)
        {
            servers = new JsonObject();
            root[Section] = servers;
        }

        var (kind, command) = Find(root, ourFolders);
        switch (kind)
        {
            case McpEntryKind.Ours:
                // Already pointing at exe, compared ignoring case, so the caller has nothing to
                // save.
                if (SamePath(command, exe))
                    return false;
                // Only the command changes; any args, env or other fields in our entry are kept.
                // An Ours entry always has a string command, so it is an object.
                servers[ServerName]!["command"] = exe;
                return true;
            case McpEntryKind.Other:
                if (!replace)
                    return false;
                // The displaced entry is cloned before it is overwritten, so the caller can keep
                // it and later pass it to RemoveOurs as restore.
                replaced?.Invoke(servers[ServerName]?.DeepClone());
                servers[ServerName] = NewEntry(exe, style);
                return true;
            default:
                servers[ServerName] = NewEntry(exe, style);
                return true;
        }
    }

    /// <summary>Removes the entry if it's ours, whatever it points at — or at <paramref name="onlyAt"/>
    /// when that's named. The entry that was there before ours, when there was one, goes back in its
    /// place; without it the whole entry goes.</summary>
    public static bool RemoveOurs(JsonObject root, IReadOnlyList<string> ourFolders,
                                  string? onlyAt = null, JsonNode? restore = null)
    {
        var (kind, command) = Find(root, ourFolders);
        // With onlyAt set, an entry of ours pointing at a different exe is left in place.
        if (kind != McpEntryKind.Ours || (onlyAt is not null && !SamePath(command, onlyAt)))
            return false;
        // Ours implies the section and the entry exist.
        var servers = Servers(root)!;
        if (restore is not null)
            servers[ServerName] = restore.DeepClone();
        else
            servers.Remove(ServerName);
        return true;
    }
}
