using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Agents;

/// <summary>Where the tools we wire up live on one machine.</summary>
public sealed record AgentPaths(string ClaudeFolder, string CodexFolder, string AgentsFolder)
{
    /// <summary>CODEX_HOME > ~/.codex; the Claude folder comes from <see cref="ClaudeSessionFiles.ConfigFolder"/>. <paramref name="env"/> and <paramref name="home"/> are injectable so the whole chain can be tested hermetically.</summary>
    public static AgentPaths ForUser(Func<string, string?>? env = null, string? home = null, string? localAppData = null)
    {
        // Defaults apply only to null arguments, so tests can inject both.
        env ??= Environment.GetEnvironmentVariable;
        home ??= Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // An empty or whitespace CODEX_HOME counts as unset and falls back to ~/.codex; a set
        // value is trimmed.
        string? codex = env("CODEX_HOME");
        return new AgentPaths(
            ClaudeSessionFiles.ConfigFolder(env, home),
            string.IsNullOrWhiteSpace(codex) ? Path.Combine(home, ".codex") : codex.Trim(),
            Path.Combine(localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineZo", "agents"));
    }

    /// <summary>Claude Code's settings.json and Codex's hooks.json; only the folder differs.</summary>
    public string SettingsFile(string tool) => tool == AgentProtocol.CodexTool
        ? Path.Combine(CodexFolder, "hooks.json")
        : Path.Combine(ClaudeFolder, "settings.json");
}

/// <summary>What a connect/disconnect did.</summary>
public readonly record struct ConnectResult(EditResult Edit, HookProblem Problem = HookProblem.None)
{
    /// <summary>
    /// Ok needs no problem and an edit that changed the file or found it already right; any other
    /// EditResult fails even without a problem.
    /// </summary>
    public bool Ok => Problem == HookProblem.None && Edit is EditResult.Changed or EditResult.Unchanged;
}
