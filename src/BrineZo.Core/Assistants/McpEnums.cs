/*
 * Enumerations that classify MCP entries by kind and by style, with None as kind 0.
 */
namespace BrineZo.Core.Assistants;

public enum McpEntryKind
{
    None,
    Ours,
    Other,
}

public enum McpEntryStyle
{
    ClaudeDesktop,
    ClaudeCode,
}
