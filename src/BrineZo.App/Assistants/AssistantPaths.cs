using BrineZo.Core.Agents;

namespace BrineZo.App.Assistants;

/// <summary>Where Claude Desktop and Claude Code keep their settings for this user, and whether they
/// are installed.</summary>
/// <param name="DesktopConfigs">Every claude_desktop_config.json Desktop may read; set-up writes the
/// first, removal cleans them all.</param>
/// <param name="DesktopFolderToCreate">Desktop's settings folder when Desktop is installed but hasn't
/// made it yet.</param>
/// <param name="ClaudeCodeConfig">Claude Code's .claude.json, where its user-scope MCP servers live.</param>
/// <param name="ClaudeCli">Claude Code's <c>claude</c> command, when one is found.</param>
public sealed record AssistantPaths(
    bool DesktopInstalled,
    IReadOnlyList<string> DesktopConfigs,
    string? DesktopFolderToCreate,
    bool ClaudeCodeInstalled,
    string ClaudeCodeConfig,
    string? ClaudeCli)
{
    private const string DesktopConfigName = "claude_desktop_config.json";

    /// <summary>Nothing installed.</summary>
    public static AssistantPaths None { get; } = new(false, [], null, false, "", null);

    /// <summary>
    /// This user's: Desktop installed per user (AnthropicClaude) keeps its settings in the roaming
    /// Claude folder; the Store package keeps them in its own redirected copy of that folder, which
    /// comes first when it is there. Claude Code keeps .claude.json in $CLAUDE_CONFIG_DIR or the
    /// profile.
    /// </summary>
    public static AssistantPaths ForUser()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude");
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        var packaged = Directory.Exists(Path.Combine(local, "Packages"))
            ? Directory.GetDirectories(Path.Combine(local, "Packages"), "Claude_*")
                .Select(p => Path.Combine(p, "LocalCache", "Roaming", "Claude")).Order(StringComparer.Ordinal).ToList()
            : [];
        var desktopInstalled = packaged.Count > 0 || Directory.Exists(Path.Combine(local, "AnthropicClaude"))
                               || Directory.Exists(roaming);
        List<string> configs = [.. packaged.Select(f => Path.Combine(f, DesktopConfigName)), Path.Combine(roaming, DesktopConfigName)];
        // Only a folder Desktop itself would make: the first one set-up writes to.
        var first = Path.GetDirectoryName(configs[0])!;
        var toCreate = desktopInstalled && !Directory.Exists(first) ? first : null;

        var configured = Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR");
        var codeConfig = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(home, ".claude.json") : Path.Combine(configured.Trim(), ".claude.json");
        var cli = FindCli(home);
        var codeInstalled = cli is not null || File.Exists(codeConfig)
                            || Directory.Exists(ClaudeSessionFiles.ConfigFolder(home: home));
        return new AssistantPaths(desktopInstalled, configs, toCreate, codeInstalled, codeConfig, cli);
    }

    /// <summary>The <c>claude</c> command on PATH, else where the native installer puts it.</summary>
    private static string? FindCli(string home)
    {
        string[] names = OperatingSystem.IsWindows() ? ["claude.exe", "claude.cmd"] : ["claude"];
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Append(Path.Combine(home, ".local", "bin"));
        foreach (var folder in folders)
            foreach (var name in names)
            {
                try
                {
                    var path = Path.Combine(folder, name);
                    if (Path.IsPathFullyQualified(path) && File.Exists(path)) return path;
                }
                catch (ArgumentException) { }
            }
        return null;
    }
}
