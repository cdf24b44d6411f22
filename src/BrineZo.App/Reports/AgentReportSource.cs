/*
 * Builds an agents report by checking each tool in AgentHooks.Tools for helper hooks in its
 * settings file and turning its configured connection into a mode word, then counting agent
 * sessions by their effective state at one captured time. Settings are fetched once per Read
 * through the delegate, so each call sees the current settings.
 */
using System.Text.Json.Nodes;
using BrineZo.App.Agents;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;

namespace BrineZo.App.Reports;

/// <summary>The real source: reads each tool's hook set and connection mode, counts
/// agent sessions by state, and adds Claude's files-working count.</summary>
public sealed class AgentReportSource : IAgentReportSource
{
    private readonly AgentPaths paths;
    private readonly Func<AppSettings> settings;
    private readonly TimeProvider time;

    public AgentReportSource(AgentPaths paths, Func<AppSettings> settings, TimeProvider? time = null)
    {
        // With no TimeProvider given, the system clock is used.
        this.paths = paths; this.settings = settings; this.time = time ?? TimeProvider.System;
    }

    public AgentReport Read()
    {
        AgentsSection agents = settings().Sources.Agents;
        List<AgentToolReport> tools = [];
        foreach (string tool in AgentHooks.Tools)
        {
            string settingsFile = paths.SettingsFile(tool);
            // A file that doesn't read as a JSON object is a tool without helper hooks.
            bool hasHooks = ConfigFileEditor.Read(settingsFile) is { } config
                && HookConfig.HelperPaths(config).Count > 0;
            // Any connection other than Files or Hooks is reported as "off".
            string mode = AgentSettings.Mode(agents, tool) switch
            {
                AgentConnection.Files => "files",
                AgentConnection.Hooks => "hooks",
                _ => "off",
            };
            // The settings file path is listed only when it holds helper hooks; otherwise the tool
            // gets an empty entry list.
            tools.Add(new(tool, mode, hasHooks ? [settingsFile] : []));
        }
        // One captured instant is shared by the folder read, the effective-state rule and the
        // Claude count.
        DateTimeOffset now = time.GetUtcNow();
        Dictionary<string, int> byState = new();
        foreach (AgentSession session in AgentFolder.Read(paths.AgentsFolder, now, false).Sessions)
        {
            string state = AgentProtocol.StateName(AgentRules.Effective(session, now, agents.WaitingOnFinish));
            // GetValueOrDefault starts a new state at 0, so two sessions in the same state count
            // 1, then 2.
            byState[state] = byState.GetValueOrDefault(state) + 1;
        }
        if (agents.Enabled && agents.Tools.Claude.Mode != AgentConnection.Hooks)
        {
            byState["files-working"] = ClaudeSessionFiles.CountWorking(paths.ClaudeFolder, now, ClaudeSessionFiles.MaxFiles);
        }
        // Available is true even when the source is disabled; the note is what carries that state.
        return new(true, tools, byState, agents.Enabled ? null : "The AI coding agents source is off.");
    }
}
