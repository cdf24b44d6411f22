/*
 * Holds the application's settings as immutable records, one nested record per section, and every
 * property has a default, so a newly constructed instance is already a complete settings set.
 */
namespace BrineZo.Core.Settings;

public sealed record AppSettings
{
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// A new instance is stamped with version 3 unless an initializer sets another value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public AppSection App { get; init; } = new();
    public IReadOnlyList<MeterEntry> Meters { get; init; } = [];
    public SourcesSection Sources { get; init; } = new();
    public LevelsSection Levels { get; init; } = new();
    public CalendarSection Calendar { get; init; } = new();
    public HoldSection Hold { get; init; } = new();
    public LookSection Look { get; init; } = new();
    public LabelsSection Labels { get; init; } = new();
    public PluginsSection Plugins { get; init; } = new();
}

public sealed record AppSection
{
    public bool FirstRunDone { get; init; }
    public bool StartWithWindows { get; init; } = true;
    public UpdateChannel UpdateChannel { get; init; } = UpdateChannel.Stable;
}
