using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Agents;

/// <summary>Outcome of editing one tool's agent settings.</summary>
public readonly record struct DisconnectResult(EditResult Edit, bool MovedOthers = false)
{
    /// <summary>
    /// Only these three outcomes count as success, so an absent entry (Missing) does not fail the
    /// edit.
    /// </summary>
    public bool Ok => Edit is EditResult.Changed or EditResult.Unchanged or EditResult.Missing;
}

/// <summary>
/// What BrineZo installs into one tool: its hook table. Claude Code and Codex share
/// this identical shape — one source group per lifecycle event, an inline helper
/// command — differing only in the matcher member, the shell used to split the helper
/// path, and the per-event timeout.
/// </summary>
/// <param name="Tool">Tool name.</param>
/// <param name="Events">The lifecycle events hooked.</param>
/// <param name="Handler">The handler object for one helper path and event.</param>
/// <param name="EmptyMatcher">Whether each group carries an empty matcher.</param>
public sealed record HookSpec(
    string Tool,
    IReadOnlyList<string> Events,
    Func<string, string, JsonObject> Handler,
    bool EmptyMatcher)
{
    /// <summary>
    /// The helper is the command itself and its arguments go in a separate array, so Check refuses
    /// only control and quoting characters here. SessionEnd gets a 1-second timeout and every other
    /// event gets 5.
    /// </summary>
    public static HookSpec Claude { get; } = new(
        AgentProtocol.ClaudeTool,
        AgentProtocol.ClaudeEvents,
        (helper, hookEvent) => new JsonObject
        {
            ["type"] = "command",
            ["command"] = helper,
            ["args"] = new JsonArray("hook", AgentProtocol.ClaudeTool, AgentProtocol.Marker),
            ["timeout"] = hookEvent == "SessionEnd" ? 1 : 5,
        },
        EmptyMatcher: false);

    // Codex runs hook commands through the platform shell rather than spawning them
    // directly, so the helper path is written as a quoted shell token.
    public static HookSpec Codex { get; } = new(
        AgentProtocol.CodexTool,
        AgentProtocol.CodexEvents,
        (helper, hookEvent) => new JsonObject
        {
            ["type"] = "command",
            ["command"] = $"\"{helper}\" hook {AgentProtocol.CodexTool} {AgentProtocol.Marker}",
            ["timeout"] = hookEvent is "SessionEnd" or "Interrupt" ? 1 : 3,
        },
        EmptyMatcher: true);

    /// <summary>
    /// Whether the helper path can be written into the hook command: control characters
    /// and quoting characters are refused, and for shell-run commands also the shell's
    /// special characters.
    /// </summary>
    public HookProblem Check(string helper) =>
        helper.Any(c => c is < ' ' or (char)127 || c is '"' or '$' or '`'
                        || EmptyMatcher && c is '!' or '%' or '&' or '\'' or '*' or ';' or '<'
                            or '>' or '?' or '^' or '|')
            ? HookProblem.UnsafePath
            : HookProblem.None;

    /// <summary>A matcher group: the shape both tools share.</summary>
    public JsonObject Group(string helper, string hookEvent)
    {
        // A fresh node is built on each call because a JsonNode can belong to only one parent.
        // Reusing a group across events would throw when it is attached a second time.
        var group = new JsonObject();
        // Claude groups leave the matcher member out entirely rather than writing an empty string.
        if (EmptyMatcher)
            group["matcher"] = "";
        group["hooks"] = new JsonArray(Handler(helper, hookEvent));
        return group;
    }
}
