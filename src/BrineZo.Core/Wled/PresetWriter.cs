using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Wled;

/// <summary>
/// Builds the WLED presets.json body that installs per-face preset slots onto the host.
/// Pure: in is a <see cref="MeterLayout"/> and a <see cref="LookSettings"/>, out is JSON.
/// The camera level blinks through WLED's "Blink" effect (FX 1) between the two flash
/// colors; every other level is a static fill. Non-standard file-editor keys
/// (<c>"0"</c>, <c>"win"</c>, <c>"n"</c>) ride alongside the cloneable shape.
/// </summary>
public static class PresetWriter
{
    /// <summary>
    /// Frame is never read in this file.
    /// </summary>
    private const int Frame = 25;

    /// <summary>The body for <c>/edit</c>: WLED's "0" object, presets 1-8 for the status
    /// levels, 10 for next-level, 11 for hold-to-reset-to-Free.</summary>
    public static JsonObject Build(MeterLayout layout, LookSettings look)
    {
        // Presets 1-8 come from Presets.StatusFor, which maps 1-7 to the cycle levels and 8 to
        // Camera, so the null-forgiving Value never throws inside this loop.
        var presets = new JsonObject { ["0"] = new JsonObject() };
        for (int i = 1; i <= 8; i++)
        {
            presets[i.ToString()] = StatusPreset(layout, look, Presets.StatusFor(i)!.Value, Name(look, i));
        }

        // Preset 10 holds no state. Its "win" text is the same playlist command as
        // Presets.NextLevelCommand and steps through presets 1 to 7.
        presets["10"] = new JsonObject { ["n"] = "Next level", ["win"] = Presets.NextLevelCommand };

        // The hold slot is a deep copy of Free, so it lights the same as preset 1. TapDetector
        // tells a hold from a tap only by the preset number 11.
        var hold = (JsonObject)presets["1"]!.DeepClone();
        hold["n"] = Name(look, 1) + " (hold)";
        presets["11"] = hold;
        return presets;
    }

    /// <summary>Live /json/state payload for the calibration sheet (no name, no "n" markers).</summary>
    public static JsonObject PreviewState(MeterLayout layout, LookSettings look, Status status)
    {
        var preset = Presets.For(status) ?? Presets.Free;
        // Any status without a preset falls back to Free, so the preview always lights something,
        // even for Off.
        var state = StatusPreset(layout, look, Presets.StatusFor(preset)!.Value, "");
        state.Remove("n");
        return state;
    }

    private static string Name(LookSettings look, int preset)
    {
        var names = look.Names;
        // A name that is missing, out of range or blank falls back to the default label. This
        // allows a partial Names list.
        return names is null || preset - 1 >= names.Count || string.IsNullOrWhiteSpace(names[preset - 1])
            ? LevelLabels.Default.PresetNames[preset - 1]
            : names[preset - 1];
    }

    /// <summary>The first 16 hex digits of the SHA-256 of the presets body.</summary>
    public static string Fingerprint(JsonObject presets)
    {
        // The hash covers the serialized text, so key order and formatting count. The same logical
        // content built in a different order gives a different fingerprint.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(presets.ToJsonString()));
        return Convert.ToHexStringLower(hash)[..16];
    }

    /// <summary>1-3 flashes/sec onto WLED's FX 1 ("Blink"), where its own cycle is
    /// 50 + (255 - sx) * 20 ms, so sx = 255 - (1000/fps - 50) / 20 rounds to the product
    /// wanted.</summary>
    public static int BlinkSpeed(double flashesPerSecond)
    {
        // Example: 2 flashes/sec gives a cycle of 500 ms, and 255 - round(450/20) = 255 - 22 =
        // 233. For 1/sec the result is 255 - round(47.5) = 207.
        var rate = Math.Clamp(flashesPerSecond, 1, 3);
        var cycleMs = 1000 / rate;
        return Math.Clamp(255 - (int)Math.Round((cycleMs - 50) / 20), 0, 255);
    }

    private static JsonObject StatusPreset(MeterLayout layout, LookSettings look, Status status, string name)
    {
        // Each star segment is cut short to the level's star count. Its stop becomes Start +
        // stars.
        var stars = MeterLayout.Stars(status);
        var flash = status == Status.Camera;
        var segments = new JsonArray();
        for (var f = 0; f < layout.StarFaces.Count; f++)
        {
            var seg = layout.StarFaces[f];
            // Colors are indexed by the level clamped to 1-6. Levels at or below 1 use the first
            // color and levels above 6 use the sixth, so a six-entry StarColors list is enough.
            var color = flash ? look.FlashColorA : look.Face(f).StarColors[Math.Clamp((int)status, 1, 6) - 1];
            segments.Add(Segment(seg.Id, seg.Start, seg.Start + stars, on: true,
                fx: flash ? 1 : 0,
                speed: flash ? BlinkSpeed(look.FlashPerSecond) : 128,
                color,
                secondary: flash ? look.FlashColorB : default));
        }
        for (var l = 0; l < layout.Lips.Count; l++)
        {
            var seg = layout.Lips[l];
            // Lips are paired with faces by index. Look.Face(l) must therefore accept every lip
            // index, not only star-face indexes.
            segments.Add(Segment(seg.Id, seg.Start, seg.Stop, look.AccentLight, 0, 128, look.Face(l).LipColor, secondary: default));
        }

        return new JsonObject
        {
            ["n"] = name,
            ["on"] = true,
            ["bri"] = (int)Math.Round(Math.Clamp(look.BrightnessPercent, 10, 100) * 255 / 100.0),
            ["transition"] = (int)Math.Round(Math.Clamp(look.FadeSeconds, 0, 1) * 10),
            ["seg"] = segments,
        };
    }

    private static JsonObject Segment(int id, int start, int stop, bool on, int fx, int speed, Rgb primary, Rgb secondary) =>
        new()
        {
            ["id"] = id, ["start"] = start, ["stop"] = stop,
            ["on"] = on, ["fx"] = fx, ["sx"] = speed, ["ix"] = 128,
            ["col"] = new JsonArray { primary.ToJson(), secondary.ToJson(), new Rgb(0, 0, 0).ToJson() },
        };
}
