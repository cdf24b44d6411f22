// Part of the stand-in meter (MeterStandIn.cs): the firmware's side of the WLED JSON API as the
// program's commands use it (src/BrineZo.Core/Wled, src/BrineZo.Meters), written from those
// callers: state, saved presets, the nightlight timer and the touch pad.
using System.Text.Json.Nodes;

namespace StandIns.Meter;

/// <summary>
/// The meter's state and presets. Commands arrive the same from HTTP and the serial line; every
/// change is reported through <see cref="Changed"/> as <c>{"state","info"}</c>, which the
/// WebSocket and the serial line push.
/// </summary>
public sealed class MeterDevice
{
    /// <summary>The preset a tap recalls.</summary>
    private const int TapPreset = 10;

    /// <summary>The cycle a tap runs when the meter holds no preset 10 (the program's own "win" text).</summary>
    private const string DefaultCycle = "PL=~&P1=1&P2=7";

    private readonly object _lock = new();
    private readonly Dictionary<int, JsonObject> _presets = [];
    private readonly JsonObject _state;
    private CancellationTokenSource? _nightlight;

    public MeterDevice(MeterOptions options)
    {
        Options = options;
        OnWifi = options.OnWifi;
        _state = new JsonObject
        {
            ["on"] = true, ["bri"] = 128, ["transition"] = 7, ["ps"] = -1,
            ["nl"] = new JsonObject { ["on"] = false, ["dur"] = 60, ["mode"] = 1, ["tbri"] = 0 },
            ["seg"] = new JsonArray(new JsonObject
            {
                ["id"] = 0, ["start"] = 0, ["stop"] = options.Leds, ["on"] = true, ["fx"] = 0, ["sx"] = 128, ["ix"] = 128,
                ["col"] = new JsonArray(new JsonArray(255, 160, 0), new JsonArray(0, 0, 0), new JsonArray(0, 0, 0)),
            }),
        };
        // The presets a former start saved, as the firmware keeps them over a power cycle.
        if (options.PresetsFile is { } file && File.Exists(file))
            foreach (var (key, body) in JsonNode.Parse(File.ReadAllText(file))!.AsObject())
                _presets[int.Parse(key)] = (JsonObject)body!.DeepClone();
    }

    public MeterOptions Options { get; }

    /// <summary>Its Wi-Fi side's port, once listening.</summary>
    public int WebPort { get; set; }

    /// <summary>Whether it is on the Wi-Fi: its HTTP side answers and mDNS announces it only then.</summary>
    public bool OnWifi { get; private set; }

    /// <summary>Where its Wi-Fi side is, as Improv reports it.</summary>
    public string Url => $"http://127.0.0.1:{WebPort}/";

    /// <summary>Raised after every change, with the <c>{"state","info"}</c> message to push.</summary>
    public event Action<JsonObject>? Changed;

    /// <summary>Raised once the meter joins a network by Improv.</summary>
    public event Action? JoinedWifi;

    /// <summary>The preset saved in a slot, as it was sent; null when the slot is empty.</summary>
    public JsonObject? Preset(int id)
    {
        lock (_lock)
            return (JsonObject?)_presets.GetValueOrDefault(id)?.DeepClone();
    }

    public JsonObject Info() => new()
    {
        ["ver"] = "0.15.0", ["name"] = Options.Name, ["mac"] = Options.Mac,
        ["leds"] = new JsonObject { ["count"] = Options.Leds },
        ["wifi"] = new JsonObject { ["signal"] = OnWifi ? 76 : 0 },
        ["ip"] = OnWifi ? $"127.0.0.1:{WebPort}" : "",
    };

    public JsonObject State()
    {
        lock (_lock)
            return (JsonObject)_state.DeepClone();
    }

    /// <summary>What the WebSocket and the serial line push, and what <c>"v":true</c> is answered with.</summary>
    public JsonObject Message() => new() { ["state"] = State(), ["info"] = Info() };

    /// <summary>
    /// Takes one <c>/json/state</c> command. <c>psave</c> stores the body it came with under that id
    /// (in the presets file too, when it has one) and changes nothing showing. Otherwise <c>ps</c> recalls a saved preset (an empty slot is
    /// ignored), then <c>on</c>, <c>bri</c>, <c>transition</c>, <c>nl</c> and <c>seg</c> apply over
    /// it; segments set without a preset leave no preset showing (<c>ps</c> -1).
    /// </summary>
    public void Apply(JsonObject command)
    {
        lock (_lock)
        {
            if (command["psave"] is JsonValue save && save.TryGetValue(out int id))
            {
                var body = (JsonObject)command.DeepClone();
                foreach (var key in new[] { "psave", "o", "v" })
                    body.Remove(key);
                _presets[id] = body;
                Console.WriteLine($"{Options.Name}: preset {id} saved");
                if (Options.PresetsFile is { } file)
                    File.WriteAllText(file, new JsonObject(_presets.OrderBy(p => p.Key)
                        .Select(p => KeyValuePair.Create(p.Key.ToString(), (JsonNode?)p.Value.DeepClone()))).ToJsonString());
                return;
            }
            if (command["ps"] is JsonValue ps && ps.TryGetValue(out int preset) && _presets.ContainsKey(preset))
                RecallLocked(preset);
            else if (command["seg"] is JsonArray)
                _state["ps"] = -1;
            MergeLocked(command);
        }
        // A bare {"v":true} only asks; anything else is a change and is pushed, as the firmware does.
        if (command.Any(p => p.Key != "v"))
            Changed?.Invoke(Message());
    }

    /// <summary>A touch on the pad, by its name: <c>tap</c>, <c>hold</c> or <c>double-tap</c>.</summary>
    /// <returns>False for a name that isn't a gesture.</returns>
    public bool Touch(string gesture)
    {
        lock (_lock)
        {
            switch (gesture.Trim().ToLowerInvariant())
            {
                // A tap runs preset 10, the next-level cycle.
                case "tap":
                    RecallLocked(TapPreset);
                    break;
                case "hold":
                    RecallLocked(11);
                    break;
                case "double-tap" or "double" or "doubletap":
                    RecallLocked(8);
                    break;
                default:
                    return false;
            }
        }
        Changed?.Invoke(Message());
        return true;
    }

    /// <summary>Joins a network as Improv asks; false when it isn't the reachable one or the password is wrong.</summary>
    public bool JoinWifi(string ssid, string password)
    {
        if (Options.Ssid is { } reachable && ssid != reachable || Options.Password is { } right && password != right)
            return false;
        var joined = !OnWifi;
        OnWifi = true;
        if (joined)
            JoinedWifi?.Invoke();
        return true;
    }

    /// <summary>
    /// The next preset of a playlist cycle <c>PL=~&amp;P1=first&amp;P2=last</c>: one up from the
    /// preset showing, back to the first past the last or from outside the range.
    /// </summary>
    private static int NextInCycle(string cycle, int showing)
    {
        var parts = cycle.Split('&').Select(p => p.Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        var first = int.Parse(parts.GetValueOrDefault("P1", "1"));
        var last = int.Parse(parts.GetValueOrDefault("P2", "7"));
        return showing >= first && showing < last ? showing + 1 : first;
    }

    /// <summary>
    /// Shows a preset: its saved body applies and it powers the meter on; a preset holding a
    /// <c>win</c> cycle shows the cycle's next preset instead. The pad moves the preset number even
    /// where the slot is empty, so a touch shows on a meter that has no presets yet.
    /// </summary>
    private void RecallLocked(int id)
    {
        _presets.TryGetValue(id, out var body);
        if ((body is null ? id == TapPreset ? DefaultCycle : null : body["win"]?.GetValue<string>()) is { } cycle)
        {
            id = NextInCycle(cycle, (int)_state["ps"]!);
            _presets.TryGetValue(id, out body);
        }
        if (body is not null)
            MergeLocked(body);
        else
            _state["on"] = true;
        _state["ps"] = id;
    }

    private void MergeLocked(JsonObject source)
    {
        foreach (var key in new[] { "on", "bri", "transition" })
            if (source[key] is JsonValue value)
                _state[key] = value.DeepClone();
        if (source["nl"] is JsonObject nl)
        {
            var mine = _state["nl"]!.AsObject();
            foreach (var (key, value) in nl)
                mine[key] = value?.DeepClone();
            StartNightlightLocked(nl["on"] is JsonValue on && on.GetValue<bool>() ? (int)mine["dur"]! : null);
        }
        if (source["seg"] is JsonArray segments)
        {
            var mine = _state["seg"]!.AsArray();
            foreach (var segment in segments.OfType<JsonObject>())
            {
                var id = segment["id"] is JsonValue v ? v.GetValue<int>() : 0;
                if (mine.OfType<JsonObject>().FirstOrDefault(s => (int)s["id"]! == id) is not { } target)
                    mine.Add(target = new JsonObject { ["id"] = id });
                foreach (var (key, value) in segment)
                    target[key] = value?.DeepClone();
            }
        }
    }

    /// <summary>
    /// The nightlight: after its minutes the meter fades to its target brightness, 0 being off, and
    /// the timer ends. A new <c>nl.on</c> starts the minutes again; <c>nl.on:false</c> stops them.
    /// </summary>
    private void StartNightlightLocked(int? minutes)
    {
        _nightlight?.Cancel();
        _nightlight = null;
        if (minutes is not { } dur)
            return;
        var stop = _nightlight = new CancellationTokenSource();
        _ = Task.Delay(TimeSpan.FromMinutes(dur), stop.Token).ContinueWith(_ =>
        {
            lock (_lock)
            {
                if (stop.IsCancellationRequested)
                    return;
                var nl = _state["nl"]!.AsObject();
                nl["on"] = false;
                if ((int)nl["tbri"]! == 0)
                    _state["on"] = false;
                else
                    _state["bri"] = (int)nl["tbri"]!;
                _nightlight = null;
            }
            Changed?.Invoke(Message());
        }, TaskContinuationOptions.OnlyOnRanToCompletion);
    }
}
