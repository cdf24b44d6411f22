namespace BrineZo.Core.Settings;

/// <summary>
/// The ordered, fixed catalog of levelable rows — built-in sensors and one row per plugin signal — plus the
/// pure lookup/override helpers the settings window reads.
/// </summary>
public static class LevelRows
{
    public const string Camera = "Camera";
    public const string Microphone = "Microphone";
    public const string TeamsApp = "Teams app · no sign-in";
    public const string TeamsSignIn = "Teams · Microsoft sign-in";
    public const string Slack = "Slack";
    public const string Calendar = "Calendar";
    public const string Agents = "AI coding agents";
    /// <summary>
    /// This is shorthand for the signed-in presence activity keys used in the TeamsSignIn rows
    /// below.
    /// </summary>
    private static SignalKey P(string activity) => Signal.TeamsPresence.Activity(activity);

    /// <summary>The stock level for a row — the “reset to default” target.</summary>
    public static RowValue Default(LevelRow row, LevelMap? defaults = null) =>
        Value(row, new Dictionary<string, Status?>(), defaults);

    /// <summary>A row’s effective level and whether its keys all agree.</summary>
    public static RowValue Value(LevelRow row, IReadOnlyDictionary<string, Status?> overrides, LevelMap? defaults = null)
    {
        // Each key resolves to its override if one exists, otherwise to its default. When all keys
        // agree, the row shows that shared level. When the keys disagree, the row shows a null
        // level with Mixed true, so a mixed row reads as changed without any check against the
        // defaults.
        var distinct = row.Keys.Select(k => Effective(k, overrides, defaults)).Distinct().ToList();
        // On the single-level branch, Mixed is false even when that level differs from the stock
        // one. Use IsChanged to detect a departure from the defaults.
        return distinct.Count == 1 ? new RowValue(distinct[0], Mixed: false) : new RowValue(null, Mixed: true);
    }

    /// <summary>True when any of the row’s keys differ from the stock level.</summary>
    public static bool IsChanged(LevelRow row, IReadOnlyDictionary<string, Status?> overrides, LevelMap? defaults = null) =>
        row.Keys.Any(k => Effective(k, overrides, defaults) != (defaults ?? LevelMap.Default).Resolve(k));

    /// <summary>Set one row to a level, returning the overrides map.</summary>
    public static IReadOnlyDictionary<string, Status?> Set(
        LevelRow row,
        Status? level,
        IReadOnlyDictionary<string, Status?> overrides,
        LevelMap? defaults = null)
    {
        // The caller's map is copied, never mutated. The result always carries every unrelated
        // override through unchanged.
        var next = new Dictionary<string, Status?>(overrides);
        foreach (var key in row.Keys)
        {
            // The comparison is made per key against the defaults passed in. So a multi-key row
            // can end up with some keys stored and others removed, and every key still resolves to
            // the chosen level.
            if ((defaults ?? LevelMap.Default).Resolve(key) == level)
            {
                next.Remove(key.ToString()); // back at the stock level: no override needed
            }
            else
            {
                // A null level is stored as an explicit null override whenever the default is not
                // null. Effective returns that stored null rather than falling back to the
                // default.
                next[key.ToString()] = level;
            }
        }

        return next;
    }

    /// <summary>Rows for the approved plugins: one per signal, plus one per level the API can set directly.</summary>
    public static IReadOnlyList<LevelRow> ForPlugins(PluginsSection plugins)
    {
        var rows = new List<LevelRow>();
        foreach (var plugin in plugins.Approved)
        {
            foreach (var signal in plugin.Signals)
            {
                // Each plugin signal gets its own row. The row label is the signal's label and the
                // group is the plugin name.
                rows.Add(new LevelRow(plugin.Name, signal.Label, [Signal.Plugin(plugin.Id, signal.Name)], false));
            }

            // After a plugin's signal rows, it gets one row per level in ApiLevels. Camera is
            // worded as Flash, and every other level is shown by its numeric value.
            foreach (var level in BrineZo.Core.Plugins.PluginRules.ApiLevels)
            {
                rows.Add(new LevelRow(
                    plugin.Name,
                    level == Status.Camera ? "Sets Flash directly" : $"Sets {(int)level} stars directly",
                    [Signal.Plugin(plugin.Id, BrineZo.Core.Plugins.PluginRules.LevelSignal(level))],
                    true));
            }
        }

        return rows;
    }

    /// <summary>
    /// A key that is present but null counts as overridden. Only an absent key falls through to the
    /// defaults, which are LevelMap.Default when none are given.
    /// </summary>
    private static Status? Effective(SignalKey key, IReadOnlyDictionary<string, Status?> overrides, LevelMap? defaults) =>
        overrides.TryGetValue(key.ToString(), out var overridden)
            ? overridden
            : (defaults ?? LevelMap.Default).Resolve(key);

    /// <summary>
    /// Rows sharing a group name sit next to each other, in display order. Rows listing several
    /// keys set all of those keys together.
    /// </summary>
    public static IReadOnlyList<LevelRow> All { get; } =
    [
        new(Camera, "Camera in use", [Signal.CameraInUse], false),
        new(Microphone, "Mic in use", [Signal.MicInUse], false),

        new(TeamsApp, "In a meeting or call", [Signal.TeamsLocal.InMeeting], false),
        new(TeamsApp, "Sharing your screen", [Signal.TeamsLocal.Sharing], false),
        new(TeamsApp, "Camera on", [Signal.TeamsLocal.CameraOn], false),
        new(TeamsApp, "Status Busy", [Signal.TeamsLog.Status("Busy")], false),
        new(TeamsApp, "Do not disturb while on the mic (presenting)", [Signal.TeamsLog.Status("Presenting")], false),
        new(TeamsApp, "Status Do not disturb", [Signal.TeamsLog.Status("DoNotDisturb")], false),
        new(TeamsApp, "Status Away or Be right back", [Signal.TeamsLog.Status("Away"), Signal.TeamsLog.Status("BeRightBack")], false),
        new(TeamsApp, "Status Available or Appear offline", [Signal.TeamsLog.Status("Available"), Signal.TeamsLog.Status("Offline")], true),

        new(TeamsSignIn, "Focusing", [P("Focusing")], false),
        new(TeamsSignIn, "In a call", [P("InACall")], false),
        new(TeamsSignIn, "In a meeting", [P("InAMeeting")], false),
        new(TeamsSignIn, "In a conference call", [P("InAConferenceCall")], false),
        new(TeamsSignIn, "Busy", [P("Busy")], false),
        new(TeamsSignIn, "Presenting", [P("Presenting")], false),
        new(TeamsSignIn, "Do not disturb", [P("DoNotDisturb")], false),
        new(TeamsSignIn, "Away or Be right back", [P("Away"), P("BeRightBack")], false),
        new(TeamsSignIn, "Available", [P("Available")], false),
        new(TeamsSignIn, "Urgent interruptions only", [P("UrgentInterruptionsOnly")], true),
        new(TeamsSignIn, "Inactive", [P("Inactive")], true),
        new(TeamsSignIn, "Offline, Off work, Out of office, Unknown", [P("Offline"), P("OffWork"), P("OutOfOffice"), P("PresenceUnknown")], true),

        new(Slack, "In a huddle", [Signal.Slack.Huddle], false),
        new(Slack, "Do not disturb or snoozed", [Signal.Slack.Dnd], false),

        new(Calendar, "Busy", [Signal.Calendar.Busy], false),
        new(Calendar, "Out of office", [Signal.Calendar.OutOfOffice], false),
        new(Calendar, "Focus time", [Signal.Calendar.Focus], false),
        new(Calendar, "Tentative (if counted)", [Signal.Calendar.Tentative], false),
        new(Calendar, "Free, Working elsewhere", [Signal.Calendar.Free, Signal.Calendar.WorkingElsewhere], true),

        new(Agents, "1 session working", [Signal.Agents.Working(1)], false),
        new(Agents, "2 sessions working", [Signal.Agents.Working(2)], false),
        new(Agents, "3 sessions working", [Signal.Agents.Working(3)], false),
        new(Agents, "4 sessions working", [Signal.Agents.Working(4)], false),
        new(Agents, "5 sessions working", [Signal.Agents.Working(5)], false),
        new(Agents, "6 or more sessions working", [Signal.Agents.Working(6)], false),
        new(Agents, "A session is waiting for you", [Signal.Agents.Waiting], false),
    ];

    /// <summary>
    /// Levels offered per row, in order: none, Off, Free, the lit levels low to high, then Camera.
    /// </summary>
    public static IReadOnlyList<Status?> Choices { get; } =
    [
        null, Status.Off, Status.Free,
        Status.Away, Status.Focus, Status.OnACall, Status.InAMeeting, Status.Presenting, Status.DoNotDisturb,
        Status.Camera,
    ];
}
