using BrineZo.Core.Agents;
using BrineZo.Core.Settings;

namespace BrineZo.App.Agents;

public static class AgentSettings
{
    /// Where the hook helper lands — the app's own folder.
    public static string HelperPath
        => Path.Combine(AppContext.BaseDirectory, AgentProtocol.HelperFileName);

    /// The connection mode set for the named tool.
    public static AgentConnection Mode(AgentsSection agents, string tool)
        => tool == AgentProtocol.CodexTool ? agents.Tools.Codex.Mode : agents.Tools.Claude.Mode;

    /// <summary>
    /// Any tool other than "codex" updates the Claude section. The copy and the new Tools record
    /// leave the caller's section unchanged.
    /// </summary>
    public static AgentsSection WithMode(
        AgentsSection agents, string tool, AgentConnection mode)
    {
        var copy = agents with { };
        var tools = tool == AgentProtocol.CodexTool
            ? agents.Tools with { Codex = new AgentToolSection { Mode = mode } }
            : agents.Tools with { Claude = new AgentToolSection { Mode = mode } };
        return copy with { Tools = tools };
    }

    /// Steps the named tools down: codex off, the others to files.
    public static AgentsSection Disconnected(AgentsSection agents,
        IEnumerable<string> tools)
        => tools.Aggregate(agents,
            (a, tool) => WithMode(a, tool,
                tool == AgentProtocol.CodexTool ? AgentConnection.Off : AgentConnection.Files));

    /// Best-effort teardown: BrineZo's hook entries and the agents folder.
    public static void RemoveOnUninstall(AgentPaths? paths = null)
    {
        try
        {
            // Paths are resolved inside the try block, so a failure to resolve them is also
            // swallowed.
            paths ??= AgentPaths.ForUser();
            new AgentHooks(paths).RemoveAll();
            AgentFolder.DeleteAll(paths.AgentsFolder);
        }
        catch (Exception)
        {
        }
    }
}
