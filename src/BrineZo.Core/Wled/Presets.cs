namespace BrineZo.Core.Wled;

/// <summary>
/// Where the meter's status presets live on the WLED host. Fixed on purpose: level N is
/// always this number.
/// </summary>
public static class Presets
{
    /// <summary>
    /// These numbers must match the slots PresetWriter.Build writes and the "win" command of preset
    /// 10. Changing one without the others breaks tap detection.
    /// </summary>
    public const int Free = 1;                // the "available" preset
    public const int Away = 2;
    public const int DoNotDisturb = 7;
    public const int Camera = 8;              // camera on
    public const int NextLevel = 10;          // the device tap cycle
    public const int FreeHold = 11;           // Free's hold target: out-of-band, not in the cycle
    /// <summary>
    /// Same text as preset 10's "win" value in PresetWriter.Build. The two must stay identical.
    /// </summary>
    public const string NextLevelCommand = "PL=~&P1=1&P2=7";

    /// <summary>The preset showing this status, or null for statuses with no preset
    /// (e.g. Off has no light). The cycle levels map 1:1 onto presets 1-7; Camera maps to
    /// the camera preset.</summary>
    public static int? For(Status status) => status switch
    {
        >= Status.Free and <= Status.DoNotDisturb => Free + (int)status,
        Status.Camera => Camera,
        _ => null,
    };

    /// <summary>The status a preset stands for, or null for presets this layer doesn't speak
    /// (10, foreign saves, no preset). Presets 1-7 resolve to their level, the hold preset
    /// to Free and the camera preset to Camera.</summary>
    public static Status? StatusFor(int preset) => preset switch
    {
        >= Free and <= DoNotDisturb => (Status)(preset - 1),
        FreeHold => Status.Free,
        Camera => Status.Camera,
        _ => null,
    };
}

/// <summary>
/// Builds WLED json/state command bodies and their wire text.
/// </summary>
public static class Commands
{
    /// <summary>Gap to leave between stopping the nightlight and applying the next state.</summary>
    public static readonly TimeSpan NightlightRestartGap = TimeSpan.FromMilliseconds(300);

    // Relaxed escaping: non-ASCII text goes out as-is.
    private static readonly System.Text.Json.JsonSerializerOptions Wire = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Under relaxed escaping, characters such as &lt;, &gt; and &amp; are also written unescaped.
    /// </summary>
    public static string ToWire(System.Text.Json.Nodes.JsonNode command) =>
        command.ToJsonString(Wire);

    /// <summary>The meter's heartbeat when the light should show a status: the preset for the
    /// level (recalled without forcing power, so the device's own on/off stays the master switch)
    /// plus the firmware nightlight. Statuses without a preset turn the light off.</summary>
    public static System.Text.Json.Nodes.JsonObject Show(Status status, TimeSpan heartbeat)
    {
        // Any status without a preset, such as Off, yields the full off command rather than a
        // preset recall.
        if (Presets.For(status) is not { } preset)
        {
            return Off();
        }

        return new System.Text.Json.Nodes.JsonObject
        {
            ["ps"] = preset,
            ["nl"] = Nightlight(heartbeat),
        };
    }

    /// <summary>Cancels an in-flight firmware nightlight.</summary>
    public static System.Text.Json.Nodes.JsonObject StopNightlight() => new()
    {
        ["nl"] = new System.Text.Json.Nodes.JsonObject { ["on"] = false },
    };

    public static System.Text.Json.Nodes.JsonObject Off() => new()
    {
        ["on"] = false,
        ["nl"] = new System.Text.Json.Nodes.JsonObject { ["on"] = false },
    };

    /// <summary>Stores the body into the preset slot (1-250) on the host. "o" bundles the
    /// body in as partial state.</summary>
    public static System.Text.Json.Nodes.JsonObject SavePreset(int id, System.Text.Json.Nodes.JsonObject body)
    {
        // The check runs before cloning, so an out-of-range id throws and never builds a command.
        ArgumentOutOfRangeException.ThrowIfLessThan(id, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(id, 250);
        // Cloning leaves the caller's preset body unchanged when psave and o are added.
        var command = (System.Text.Json.Nodes.JsonObject)body.DeepClone();
        command["psave"] = id;
        command["o"] = true;
        return command;
    }

    /// <summary>One save command per numbered preset object in a presets.json body, in id
    /// order. WLED's "0" object and entries that aren't objects are skipped.</summary>
    public static IEnumerable<System.Text.Json.Nodes.JsonObject> SavePresets(
        System.Text.Json.Nodes.JsonObject presetsFile) =>
        presetsFile
            .Select(p => (Id: int.TryParse(p.Key, out var id) ? id : 0, Body: p.Value as System.Text.Json.Nodes.JsonObject))
            .Where(p => p.Id > 0 && p.Body is not null)
            .OrderBy(p => p.Id)
            .Select(p => SavePreset(p.Id, p.Body!));

    /// <summary>Asks WLED to answer with its current state without applying anything.</summary>
    public static System.Text.Json.Nodes.JsonObject GetState() => new() { ["v"] = true };

    // dur is the heartbeat in whole minutes, rounded up and clamped to 1..255; tbri is the
    // target brightness.
    private static System.Text.Json.Nodes.JsonObject Nightlight(TimeSpan heartbeat) => new()
    {
        ["on"] = true,
        ["dur"] = Math.Clamp((int)Math.Ceiling(heartbeat.TotalMinutes), 1, 255),
        ["mode"] = 0,
        ["tbri"] = 0,
    };
}
