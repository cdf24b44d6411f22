namespace BrineZo.Core.Settings;

/// <summary>One (plugin, type) pair's entry: a setting name, its label and an optional
/// suggested status.</summary>
/// <param name="Name">Setting name.</param>
/// <param name="Label">Setting label.</param>
/// <param name="Suggest">Suggested status, or <c>null</c> when there is none.</param>
public sealed record PluginSignalEntry(string Name, string Label, Status? Suggest);
