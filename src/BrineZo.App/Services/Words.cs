using BrineZo.App.Plugins;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Meters;

namespace BrineZo.App.Services;

/// <summary>The words the user sees, in one place.</summary>
public static class Words
{
    /// <summary>
    /// The tooltip strings below spell the name out rather than using this constant, so a rename
    /// has to touch both.
    /// </summary>
    public const string AppName = "BrineZo";

    /// <summary>The level's name, from the given labels or the shipped ones.</summary>
    public static string Name(Status status, LevelLabels? labels = null) => (labels ?? LevelLabels.Default).Name(status);

    /// <summary>The short line that says what a level asks of visitors.</summary>
    public static string Tagline(Status status) => status switch
    {
        Status.Free => "Come on in",
        Status.Away => "Stepped out, back soon",
        Status.Focus => "Heads down, knock first",
        Status.OnACall => "Quick questions by text",
        Status.InAMeeting => "Wait until it clears",
        Status.Presenting => "Screen is shared",
        Status.DoNotDisturb => "Emergencies only",
        Status.Camera => "Please don't come in",
        _ => "Meter off",
    };

    /// <summary>The word a picker, chip or menu line can fit; empty for Off.</summary>
    public static string Chip(Status status, LevelLabels? labels = null)
        => status == Status.Off ? "" : (labels ?? LevelLabels.Default).Chip(status);

    /// <summary>"4 · Busy" for levels, the bare name for Flash.</summary>
    public static string MenuItem(Status status, LevelLabels? labels = null)
        => status == Status.Camera ? Name(status, labels) : $"{(int)status} · {Name(status, labels)}";

    /// <summary>The five levels, in order, for an inline picker.</summary>
    public static IReadOnlyList<Status> Pickable => LevelLabels.Levels;

    /// <summary>A pin's level as the dropdown shows it: "Ignore", "Off (meter dark)" or "4 · Busy" / "Flash".</summary>
    public static string LevelChoice(Status? level, LevelLabels? labels = null)
        => level switch
        {
            null => "Ignore",
            Status.Off => "Off (meter dark)",
            Status.Camera => Name(Status.Camera, labels),
            var s => $"{(int)s!} · {Name(s!.Value, labels)}",
        };

    /// <summary>What the source is called, matching what the app calls it.</summary>
    public static string SourceName(SourceId source) => source switch
    {
        SourceId.Webcam => "Camera",
        SourceId.Microphone => "Microphone",
        SourceId.TeamsLocal => "Teams app",
        SourceId.TeamsPresence => "Teams (signed in)",
        SourceId.TeamsLog => "Teams app (status)",
        SourceId.Slack => "Slack",
        SourceId.Calendar => "Calendar",
        SourceId.Plugin => "External connections",
        SourceId.Agents => "AI coding agents",
        _ => source.ToString(),
    };

    /// <summary>Where a tap takes the meter.</summary>
    public static string TapCycle(LevelLabels? labels = null)
    {
        // Flash is left out because a tap never lands on it; names[0] is the first level after
        // that filter, so the sentence names the wrap-around point.
        var names = LevelLabels.Levels.Where(l => l != Status.Camera).Select(l => Name(l, labels)).ToList();
        // With no levels left after the filter, names[0] would throw, so this relies on
        // LevelLabels.Levels holding at least one non-Flash level.
        return $"Next level: {string.Join(", ", names)}, then back to {names[0]}.";
    }

    /// <summary>How long a manually set level holds, as the picker's footer words it.</summary>
    public static string ManualFlashLasts(int seconds) => seconds switch
    {
        <= 0 => "until the next tap",
        < 60 => $"for {seconds} seconds",
        60 => "for 1 minute",
        _ => $"for {seconds / 60} minutes",
    };

    /// <summary>The menu's line about external connections, or null when that source is off.</summary>
    public static string? ExternalLine(bool enabled, PluginApiState state) => enabled
        ? state.Status switch
        {
            PluginApiStatus.Listening => "External: on",
            PluginApiStatus.PortInUse => "External: on · port in use",
            PluginApiStatus.Failed => "External: on · not listening",
            _ => "External: on",
        }
        : null;

    /// <summary>A clock time for the menu, in the user's locale.</summary>
    public static string Time(DateTimeOffset at) => at.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>"Now showing · N of 6", or the two words the meter shows when nothing is.</summary>
    public static string Eyebrow(Status shown) => shown switch
    {
        Status.Off => "Now showing · off",
        Status.Camera => "Now showing · flash",
        _ => $"Now showing · {(int)shown} of 6",
    };

    /// <summary>The sentence that says why the meter shows what it shows.</summary>
    public static string StatusLine(Explanation why, bool hasMeter, LevelLabels? labels = null)
    {
        // A missing meter outranks every engine mode, so the plug-in hint wins even when the meter
        // is paused or held.
        if (!hasMeter) return "Plug in your meter or check its Wi-Fi.";
        return why.Mode switch
        {
            EngineMode.Paused => "The meter is off. Picking a level or tapping the meter resumes.",
            EngineMode.CameraOverManual => $"Your {Name(why.ManualLevel.GetValueOrDefault(), labels)} level comes back when it turns off.",
            EngineMode.Manual => why.HoldMode switch
            {
                HoldMode.ForDuration when why.HoldEndsAt is { } until => $"Holds until {Time(until)}.",
                HoldMode.UntilCleared => "Holds until you resume.",
                _ => "Holds until the next automatic change.",
            },
            _ => why.CombineMode == CombineMode.Ranked ? "Showing your top-ranked active source." : "Showing the busiest active source.",
        };
    }

    /// <summary>The header on the menu's status panel.</summary>
    public static string MenuHeader(Explanation why, bool hasMeter, LevelLabels? labels = null)
    {
        // Same order as StatusLine: no meter first, then paused, so a paused engine with no meter
        // still reads "No meter connected".
        if (!hasMeter) return "No meter connected";
        if (why.Mode == EngineMode.Paused) return "Paused · meter off";
        return Name(why.Shown, labels) + " · " + (why.Mode == EngineMode.Manual ? "manual" : "automatic");
    }

    /// <summary>The tray's tooltip.</summary>
    public static string Tooltip(Explanation why, bool hasMeter, LevelLabels? labels = null)
    {
        // Checks run from broadest to narrowest; moving the Flash or Off checks above the mode
        // checks would hide "paused" or the missing meter.
        if (!hasMeter) return "BrineZo: no meter connected";
        if (why.Mode == EngineMode.Paused) return "BrineZo: paused, meter off";
        if (why.Shown == Status.Camera) return "BrineZo: " + Name(Status.Camera, labels);
        // Off shown while Teams is the winning source is worded as Away, so the tooltip explains
        // why the meter went dark on its own.
        if (why.Shown == Status.Off)
            return why.Winner == SourceId.TeamsPresence ? "BrineZo: Off (Away)" : "BrineZo: Off";
        return $"BrineZo: {Name(why.Shown, labels)} ({(why.Mode == EngineMode.Manual ? "manual" : "automatic")})";
    }

    /// <summary>"AUTO"/"MANUAL"/"PAUSED": one word for the state.</summary>
    public static string ModePill(EngineMode mode) => mode switch
    {
        EngineMode.Manual or EngineMode.CameraOverManual => "MANUAL",
        EngineMode.Paused => "PAUSED",
        _ => "AUTO",
    };

    /// <summary>
    /// Any state other than Connected or Connecting counts as offline; the time is added only when
    /// OfflineSince was recorded.
    /// </summary>
    public static string ConnectionText(MeterView meter) => meter.Connection switch
    {
        MeterConnection.Connected => "Connected",
        MeterConnection.Connecting => "Connecting",
        _ => meter.OfflineSince is { } t ? "Offline since " + Time(t) : "Offline",
    };

    /// <summary>
    /// With no known link, an IP wins over a port, so a meter seen on both is reported as Wi-Fi
    /// here even though Usb prefers the port.
    /// </summary>
    public static string LinkText(MeterView meter) => meter.Link switch
    {
        LinkKind.Wifi => meter.Signal switch
        {
            int s => $"Wi-Fi · {meter.Ip} · {SignalWord(s)} signal",
            null => "Wi-Fi · " + meter.Ip,
        },
        LinkKind.Usb => meter.Ip != null ? $"USB · {meter.Port} · Wi-Fi ready at {meter.Ip}, used when unplugged" : "USB · " + meter.Port,
        _ => meter.Ip != null ? "Wi-Fi · " + meter.Ip : meter.Port != null ? "USB · " + meter.Port : "Not found yet",
    };

    /// <summary>
    /// Null means the meter can't take looks at all, not that the check hasn't run yet.
    /// </summary>
    public static string PresetsText(bool? upToDate) => upToDate switch
    {
        true => "Up to date",
        false => "Out of date: updates when it's connected",
        null => "Can't take looks: not set up as a Desk or Doorway (LED count 42 or 21 in WLED)",
    };

    /// <summary>
    /// Thresholds: 70 and up is strong, 40 to 69 okay, below 40 weak; for example 55 reads "okay".
    /// </summary>
    public static string SignalWord(int signal) => signal >= 70 ? "strong" : signal >= 40 ? "okay" : "weak";

    /// <summary>
    /// A null version means the firmware hasn't been read, so no "WLED" prefix is shown.
    /// </summary>
    public static string FirmwareText(MeterView meter) => meter.Version switch
    {
        null => "Not read yet",
        { } v => "WLED " + v,
    };

    /// <summary>The night line's words:
    /// "Night schedule: dimmed until 07:30." / "... meter off until 07:30."</summary>
    public static string NightLine(NightAction action, DateTimeOffset until) =>
        $"Night schedule: {(action == NightAction.Off ? "meter off" : "dimmed")} until {Time(until)}.";
}
