/*
 * Init-only records for plugin settings: an on/off switch, a port, the approved plugin entries and
 * per-category toggles. Nested records and lists all get non-null defaults, so a fresh object
 * needs no null checks.
 */
using BrineZo.Core.Plugins;

namespace BrineZo.Core.Settings;

public sealed record PluginsSection
{
    public bool Enabled { get; init; }
    /// <summary>
    /// The same default the normalizer falls back to, so a fresh and a repaired file agree.
    /// </summary>
    public int Port { get; init; } = PluginRules.DefaultPort;
    public IReadOnlyList<PluginEntry> Approved { get; init; } = Array.Empty<PluginEntry>();
    public CategoriesSection Categories { get; init; } = new();
}

public sealed record CategoriesSection
{
    /// <summary>
    /// All three categories start enabled, while plugins as a whole start disabled.
    /// </summary>
    public bool Assistants { get; init; } = true;
    public bool Recipes { get; init; } = true;
    public bool Programs { get; init; } = true;
}

public sealed record PluginEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public bool Enabled { get; init; } = true;
    public IReadOnlyList<string> Wants { get; init; } = Array.Empty<string>();
    public IReadOnlyList<PluginSignalEntry> Signals { get; init; } = Array.Empty<PluginSignalEntry>();
    /// <summary>
    /// Left at default(DateTimeOffset) unless set.
    /// </summary>
    public DateTimeOffset ApprovedAt { get; init; }
}
