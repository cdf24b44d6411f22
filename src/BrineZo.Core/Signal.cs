/*
 * Collects the SignalKey values the app uses, each pairing a SourceId with a name. Fixed keys are
 * static readonly fields, and keys that take a parameter come from factory methods. Plugin keys
 * use SourceId.Plugin with the name "id/signal". TryParsePlugin turns the text form
 * "plugin:id/signal" into such a key after checking both parts with PluginRules, and SplitPlugin
 * splits the name back apart.
 */
namespace BrineZo.Core;

/// <summary>The signal keys this app knows about, in one place.</summary>
public static class Signal
{
    /// <summary>
    /// A plugin's signal is written as <c>plugin:&lt;id&gt;/&lt;name&gt;</c>.
    /// </summary>
    public const string PluginPrefix = "plugin:";

    /// <summary>
    /// The stored name leaves out PluginPrefix and keeps only the id and signal joined by a slash.
    /// For example, Plugin("abc", "ready") has the name "abc/ready".
    /// </summary>
    public static SignalKey Plugin(string pluginId, string signal) =>
        new(SourceId.Plugin, $"{pluginId}/{signal}");

    /// <summary>True, with the key, if <paramref name="text"/> is a plugin signal.</summary>
    public static bool TryParsePlugin(string text, out SignalKey key)
    {
        // An out parameter must be assigned on every path, so each false return hands back
        // default.
        key = default;
        // The ordinal comparison makes the prefix match case-sensitive. Null text returns false
        // instead of throwing.
        if (text is null || !text.StartsWith(PluginPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // For example, "plugin:abc/ready" leaves rest = "abc/ready", then slash = 3, the id "abc"
        // and the signal "ready".
        var rest = text[PluginPrefix.Length..];
        // Only the first slash splits the two parts, so any later slashes stay in the signal part
        // for IsValidSignal to judge.
        int slash = rest.IndexOf('/');
        // Text with no slash fails here, as does an id or signal rejected by PluginRules.
        // "plugin:/x" sends an empty id to IsValidId.
        if (slash < 0
            || !Plugins.PluginRules.IsValidId(rest[..slash])
            || !Plugins.PluginRules.IsValidSignal(rest[(slash + 1)..]))
        {
            return false;
        }
        // The key is built through Plugin, so its name has the same form as keys made by calling
        // Plugin directly.
        key = Plugin(rest[..slash], rest[(slash + 1)..]);
        return true;
    }

    /// <summary>The id and the signal a plugin key names.</summary>
    public static (string PluginId, string Signal) SplitPlugin(SignalKey key)
    {
        // The source of the key is not checked, and the split is at the first slash. A name with
        // no slash comes back whole as the id, with an empty signal.
        int slash = key.Name.IndexOf('/');
        return slash < 0
            ? (key.Name, "")
            : (key.Name[..slash], key.Name[(slash + 1)..]);
    }

    // Local camera/microphone "in use".
    public static readonly SignalKey CameraInUse = new(SourceId.Webcam, "InUse");
    public static readonly SignalKey MicInUse = new(SourceId.Microphone, "InUse");

    public static class TeamsLocal
    {
        public static readonly SignalKey InMeeting = new(SourceId.TeamsLocal, "InMeeting");
        public static readonly SignalKey Sharing = new(SourceId.TeamsLocal, "Sharing");
        public static readonly SignalKey CameraOn = new(SourceId.TeamsLocal, "CameraOn");
    }

    public static class TeamsLog
    {
        /// <summary>
        /// The availability text becomes the name unchanged and is not checked against Statuses, so
        /// any string yields a key.
        /// </summary>
        public static SignalKey Status(string availability) =>
            new(SourceId.TeamsLog, availability);

        public static readonly IReadOnlyList<string> Statuses =
            ["Available", "Away", "BeRightBack", "Busy", "DoNotDisturb", "Offline", "Presenting"];
    }

    public static class TeamsPresence
    {
        /// <summary>
        /// As with TeamsLog.Status, any activity string is accepted as the name, whether or not it
        /// appears in Activities.
        /// </summary>
        public static SignalKey Activity(string activity) =>
            new(SourceId.TeamsPresence, activity);

        public static readonly IReadOnlyList<string> Activities =
        [
            "Available", "Away", "BeRightBack", "Busy", "DoNotDisturb", "Focusing",
            "InACall", "InAConferenceCall", "Inactive", "InAMeeting", "Offline",
            "OffWork", "OutOfOffice", "PresenceUnknown", "Presenting",
            "UrgentInterruptionsOnly",
        ];
    }

    public static class Calendar
    {
        public static readonly SignalKey Focus = new(SourceId.Calendar, "Focus");
        public static readonly SignalKey Busy = new(SourceId.Calendar, "Busy");
        public static readonly SignalKey OutOfOffice = new(SourceId.Calendar, "OutOfOffice");
        public static readonly SignalKey Tentative = new(SourceId.Calendar, "Tentative");
        public static readonly SignalKey Free = new(SourceId.Calendar, "Free");
        public static readonly SignalKey WorkingElsewhere = new(SourceId.Calendar, "WorkingElsewhere");
    }

    public static class Agents
    {
        /// <summary>The signal for <paramref name="sessions"/> sessions being worked on.</summary>
        public static string WorkingName(int sessions) => "Working" + sessions;

        /// <summary>
        /// The name is "Working" followed by the count, so 3 gives "Working3". LevelMap.Default has
        /// entries only for counts 1 through 6, so other counts resolve to null there.
        /// </summary>
        public static SignalKey Working(int sessions) =>
            new(SourceId.Agents, WorkingName(sessions));

        public static readonly SignalKey Waiting = new(SourceId.Agents, "Waiting");
    }

    public static class Slack
    {
        public static readonly SignalKey Huddle = new(SourceId.Slack, "Huddle");
        public static readonly SignalKey Dnd = new(SourceId.Slack, "Dnd");
    }
}
