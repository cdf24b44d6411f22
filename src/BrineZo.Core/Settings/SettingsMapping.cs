/*
 * Converts the persisted AppSettings sections into the objects the engine, the calendar rules, the
 * labels and the look run on. Level maps are built in layers: LevelMap.Default, then the signals
 * contributed by approved plugins (PluginDefaults via DefaultMap), then the user's per-signal
 * overrides matched by name (MapFrom). Labels start from the chosen pack, with renamed words laid
 * over it, and ToLook reuses them for its preset names.
 */
using BrineZo.Core.Calendar;
using BrineZo.Core.Plugins;
using BrineZo.Core.Wled;

namespace BrineZo.Core.Settings;

/// <summary>
/// Turns the persisted settings into the objects the core runs on.
/// </summary>
public static class SettingsMapping
{
    /// <summary>
    /// Timers are turned off by mapping them to null: CameraFlashFor is null when FlashTimer is
    /// off, and ManualFlashFor is null when FlashSeconds is 0 or negative. For example,
    /// FlashSeconds 5 gives 5 s, and DurationMinutes 30 gives a 30-minute hold.
    /// </summary>
    public static EngineSettings ToEngine(this AppSettings settings) => new()
    {
        Map = MapFrom(settings.Levels.Overrides, settings.Plugins),
        CombineMode = settings.Levels.CombineMode,
        Ranking = settings.Levels.Ranking,
        CameraFlashFor = settings.Sources.Camera.FlashTimer
            ? TimeSpan.FromSeconds(settings.Sources.Camera.FlashSeconds)
            : null,
        AfterCameraFlash = settings.Sources.Camera.AfterFlash,
        HoldMode = settings.Hold.Mode,
        HoldDuration = TimeSpan.FromMinutes(settings.Hold.DurationMinutes),
        ManualFlashFor = settings.Hold.FlashSeconds > 0 ? TimeSpan.FromSeconds(settings.Hold.FlashSeconds) : null,
    };

    /// <summary>
    /// The per-signal preferences laid over the product's defaults: a signal that is not in
    /// <paramref name="overrides"/> keeps its default. A name this build does not know is
    /// skipped.
    /// </summary>
    public static LevelMap MapFrom(
        IReadOnlyDictionary<string, Status?> overrides,
        PluginsSection? plugins = null)
    {
        LevelMap defaults = DefaultMap(plugins);
        // Copies the defaults so that overriding entries never changes the shared default map.
        Dictionary<SignalKey, Status?> entries = new(defaults.Entries);
        // Keys are matched by their ToString text, ignoring case; two keys whose text differs only
        // in letter case would make ToDictionary throw.
        IReadOnlyDictionary<string, SignalKey> byName = defaults.Entries.Keys.ToDictionary(
            k => k.ToString(),
            StringComparer.OrdinalIgnoreCase);

        foreach ((string name, Status? level) in overrides)
        {
            if (byName.TryGetValue(name, out SignalKey key))
            {
                // A null level in overrides replaces the default with null rather than keeping it.
                entries[key] = level;
            }
        }
        return new LevelMap(entries);
    }

    /// <summary>
    /// The shipped defaults plus what the approved plugins contribute: their declared
    /// suggestions and their level signals.
    /// </summary>
    public static LevelMap DefaultMap(PluginsSection? plugins)
    {
        IReadOnlyDictionary<SignalKey, Status?> contributed = PluginDefaults(plugins);
        // With no approved plugins, the shared LevelMap.Default instance is returned unchanged.
        if (contributed.Count == 0)
        {
            return LevelMap.Default;
        }
        Dictionary<SignalKey, Status?> entries = new(LevelMap.Default.Entries);
        foreach ((SignalKey key, Status? level) in contributed)
        {
            // A plugin key equal to a shipped key replaces the shipped level.
            entries[key] = level;
        }
        return new LevelMap(entries);
    }

    public static IReadOnlyDictionary<SignalKey, Status?> PluginDefaults(PluginsSection? plugins)
    {
        Dictionary<SignalKey, Status?> contributed = [];
        // A null Plugins section or Approved list counts as no plugins; entries with a null or
        // invalid id are skipped.
        foreach (PluginEntry entry in plugins?.Approved ?? [])
        {
            if (entry is null || !PluginRules.IsValidId(entry.Id))
            {
                continue;
            }
            foreach (PluginSignalEntry signal in entry.Signals ?? [])
            {
                // Declared signals that carry a level-signal name are skipped, so a plugin cannot
                // remap those; the loop below sets them.
                if (signal is null || !PluginRules.IsValidSignal(signal.Name) || PluginRules.IsLevelSignal(signal.Name))
                {
                    continue;
                }
                // A suggestion is kept only if it is an API level; otherwise the signal is listed
                // with a null level. If two approved entries share an id, the later one's values
                // win.
                contributed[Signal.Plugin(entry.Id, signal.Name)] =
                    signal.Suggest is Status s && PluginRules.IsApiLevel(s) ? s : null;
            }
            // Every valid plugin gets one level signal per API level, each mapped to that same
            // level.
            foreach (Status level in PluginRules.ApiLevels)
            {
                contributed[Signal.Plugin(entry.Id, PluginRules.LevelSignal(level))] = level;
            }
        }
        return contributed;
    }

    public static CalendarRuleSettings ToCalendarRules(this AppSettings settings) => new()
    {
        IncludeTentative = settings.Calendar.IncludeTentative,
        IncludeAllDay = settings.Calendar.IncludeAllDay,
        FocusKeywords = settings.Calendar.FocusKeywords,
    };

    /// <summary>
    /// The semantic words the user renamed, laid over what the chosen pack reads as on its
    /// own. An absent word keeps the pack's.
    /// </summary>
    public static LevelLabels ToLabels(this LabelsSection? labels)
    {
        if (labels is null)
        {
            return LevelLabels.Default;
        }
        Dictionary<Status, string> words = [];
        // Keys that FromKey does not recognise are skipped; if two keys resolve to the same level,
        // the later name wins.
        foreach ((string key, string name) in labels.Names ?? new Dictionary<string, string>())
        {
            if (LevelLabels.FromKey(key) is { } level)
            {
                words[level] = name;
            }
        }
        // A Meeting pack with no renamed words returns the shared LevelLabels.Default; anything
        // else builds a new instance.
        return words.Count == 0 && labels.Pack == LabelPack.Meeting
            ? LevelLabels.Default
            : new LevelLabels(labels.Pack, words);
    }

    /// <summary>
    /// Rear is set only when the faces are Different; FlashColors needs at least two entries,
    /// because indexes 0 and 1 are read and fewer throws.
    /// </summary>
    public static LookSettings ToLook(this LookSection look, LabelsSection? labels = null) => new()
    {
        Names = ToLabels(labels).PresetNames,
        Rear = look.Faces == FacesMode.Different
            ? new FaceLook(look.Rear.StarColors.Select(Rgb.Hex).ToList(), Rgb.Hex(look.Rear.LipColor))
            : null,
        StarColors = look.StarColors.Select(Rgb.Hex).ToList(),
        AccentLight = look.AccentLight,
        LipColor = Rgb.Hex(look.LipColor),
        FlashColorA = Rgb.Hex(look.FlashColors[0]),
        FlashColorB = Rgb.Hex(look.FlashColors[1]),
        FlashPerSecond = look.FlashPerSecond,
        FadeSeconds = look.FadeSeconds,
        BrightnessPercent = look.BrightnessPercent,
    };
}
