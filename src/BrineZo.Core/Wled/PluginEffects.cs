using System.Text.Json.Nodes;

namespace BrineZo.Core.Wled;

/// <summary>
/// The plugin-effect look vocabulary. A plugin effect is a temporary overlay on the live status look:
/// it is composed on top of the current status render rather than replacing it.
/// </summary>
public static class PluginEffects
{
    public const int MinDurationMs = 200;
    public const int MaxDurationMs = 3000;
    public const int DefaultDurationMs = 1500;
    public const int NudgeFade = 2;

    /// <summary>
    /// The nudge's on/off steps and how long each one is held.
    /// </summary>
    public static IReadOnlyList<(bool Lit, TimeSpan Hold)> NudgeSteps { get; } =
    [
        (true, TimeSpan.FromMilliseconds(600)),
        (false, TimeSpan.FromMilliseconds(400)),
        (true, TimeSpan.FromMilliseconds(600)),
        (false, TimeSpan.FromMilliseconds(400)),
    ];

    /// <summary>
    /// Names other than the three listed give null rather than a default effect.
    /// </summary>
    public static PluginEffect? Parse(string name) => name switch
    {
        "lip-pulse" => PluginEffect.LipPulse,
        "star-sweep" => PluginEffect.StarSweep,
        "flash-short" => PluginEffect.FlashShort,
        _ => null,
    };

    /// <summary>
    /// Any effect other than LipPulse or StarSweep is named "flash-short", so this is the inverse
    /// of Parse for the three known effects.
    /// </summary>
    public static string Name(PluginEffect effect) => effect switch
    {
        PluginEffect.LipPulse => "lip-pulse",
        PluginEffect.StarSweep => "star-sweep",
        _ => "flash-short",
    };

    /// <summary>
    /// Composes the effect ON THE CURRENT STATUS: the render of <paramref name="current"/>, recolored and
    /// recast per the effect. An unknown status renders as Free.
    /// </summary>
    public static JsonObject State(MeterLayout layout, LookSettings look, Status current, PluginEffect effect,
        Rgb? color, int? capPercent)
    {
        // A status outside the Free..DoNotDisturb range is rendered as Free, so the preview is always
        // built from a defined look.
        var status = current is >= Status.Free and <= Status.DoNotDisturb ? current : Status.Free;
        var state = PresetWriter.PreviewState(layout, look, status);
        var playColor = color ?? LookSettings.Gold;
        // These are sets so each segment's id lookup inside the loop is a single membership test.
        var stars = layout.StarFaces.Select(f => f.Id).ToHashSet();
        var lips = layout.Lips.Select(l => l.Id).ToHashSet();

        state["transition"] = 0; // plugin effects are instant

        foreach (var node in state["seg"]!.AsArray())
        {
            var seg = node!.AsObject();
            var id = seg["id"]!.GetValue<int>();

            switch (effect)
            {
                case PluginEffect.LipPulse:
                    // The pulse speed reuses MinDurationMs (200) as the effect speed value, not as
                    // a time.
                    if (lips.Contains(id)) Paint(seg, on: true, fx: 2, speed: MinDurationMs, playColor, secondary: default);
                    break;

                case PluginEffect.StarSweep:
                    // The sweep cells are widened to a six-LED span.
                    if (stars.Contains(id))
                    {
                        // The stop is rewritten from the start, so the span is always six LEDs
                        // whatever the render produced.
                        seg["stop"] = seg["start"]!.GetValue<int>() + 6;
                        Paint(seg, on: true, fx: 10, speed: 220, playColor, secondary: default);
                    }
                    break;

                case PluginEffect.FlashShort:
                    if (stars.Contains(id))
                    {
                        seg["stop"] = seg["start"]!.GetValue<int>() + 6;
                        Paint(seg, on: true, fx: 1, speed: PresetWriter.BlinkSpeed(look.FlashPerSecond),
                            look.FlashColorA, look.FlashColorB); // Blink
                    }
                    break;
            }
        }

        // The cap runs last so it limits the brightness of the fully composed state.
        Cap(state, capPercent);
        return state;
    }

    /// <summary>
    /// The button-press nudge: the current status look with the lips painted solid in
    /// <paramref name="color"/> when <paramref name="lit"/>, dark otherwise, fading in.
    /// </summary>
    public static JsonObject NudgeState(MeterLayout layout, LookSettings look, Status current, Rgb color,
        bool lit, int? capPercent)
    {
        var status = current is >= Status.Free and <= Status.DoNotDisturb ? current : Status.Free;
        var state = PresetWriter.PreviewState(layout, look, status);
        var lips = layout.Lips.Select(l => l.Id).ToHashSet();

        // Here the transition is NudgeFade (2), whereas plugin effects use 0. The lip change fades
        // instead of snapping.
        state["transition"] = NudgeFade; // the swap fades

        foreach (var node in state["seg"]!.AsArray())
        {
            var seg = node!.AsObject();
            if (lips.Contains(seg["id"]!.GetValue<int>()))
                Paint(seg, on: true, fx: 0, speed: 128,
                    primary: lit ? color : default, secondary: default);
        }

        Cap(state, capPercent);
        return state;
    }

    /// <summary>
    /// The lip overlay for the phone's Lips-preview tap: the lips lit solid in <paramref name="color"/>.
    /// </summary>
    public static JsonObject LipOverlay(MeterLayout layout, Rgb color)
    {
        // Only the lip segments are listed. Segments absent from this array are not part of the
        // overlay.
        var seg = new JsonArray();

        foreach (var lip in layout.Lips)
        {
            seg.Add(new JsonObject
            {
                ["id"] = lip.Id,
                ["on"] = true,
                ["fx"] = 0,
                ["col"] = new JsonArray(color.ToJson(), new Rgb(0, 0, 0).ToJson(), new Rgb(0, 0, 0).ToJson())
            });
        }

        return new JsonObject { ["seg"] = seg };
    }

    private static void Cap(JsonObject state, int? capPercent)
    {
        if (capPercent is not { } cap) return;

        // Maps a percent cap to the 0-255 brightness scale, clamped to 1..100 first. For example,
        // 40 gives 102, 0 is treated as 1 and gives 3, and 150 is treated as 100 and gives 255.
        var limit = (int)Math.Round(Math.Clamp(cap, 1, 100) * 255.0 / 100.0);
        // The cap only lowers brightness. A look that is already dimmer than the limit keeps its
        // own level.
        state["bri"] = Math.Min(state["bri"]!.GetValue<int>(), limit);
    }

    private static void Paint(JsonObject seg, bool on, int fx, int speed, Rgb primary, Rgb secondary)
    {
        seg["on"] = on;
        seg["fx"] = fx;
        seg["sx"] = speed;
        seg["col"] = new JsonArray(primary.ToJson(), secondary.ToJson(), new Rgb(0, 0, 0).ToJson());
    }
}
