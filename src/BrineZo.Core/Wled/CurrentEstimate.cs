namespace BrineZo.Core.Wled;

/// <summary>
/// One instant's worst-case LED draw: the current Look and layout,
/// every channel on at its own value, plus the controller's own draw. A pure
/// estimate — the AC sockets' whole-set measurement is the ground truth.
/// Set draw scales linearly with brightness, so the moment's worst set is
/// the same set at every brightness: the caller compares the figure against
/// <see cref="LimitMilliamps"/>.
/// One LED is red+green+blue subpixels at ~20 mA per subpixel at full drive
/// (WS2812B data sheet).
/// </summary>
public static class CurrentEstimate
{
    /// <summary>A stock ESP32 dev board (benchmark).</summary>
    public const int BoardMilliamps = 80;

    /// <summary>One subpixel at 255: ~20 mA (WS2812 data sheet).</summary>
    public const double ChannelMilliamps = 20.0;

    /// <summary>The switch's rating.</summary>
    public const int LimitMilliamps = 300;

    /// <summary>
    /// The worst set: the busiest single instant over every shown Status under
    /// this Look, scaled by the brightness. Stars light their level's color;
    /// AccentLight adds every lip its whole span. A Camera moment lights every
    /// star at its brighter flash color.
    /// </summary>
    public static int WorstCaseMilliamps(MeterLayout layout, LookSettings look)
    {
        double setAtFull = 0;
        foreach (var status in Shown)
        {
            var stars = MeterLayout.Stars(status);
            double moment = 0;
            for (int segment = 0; segment < layout.StarFaces.Count; segment++)
            {
                double perStar = status == Status.Camera
                    ? Math.Max(Led(look.FlashColorA), Led(look.FlashColorB))
                    : stars > 0 ? Led(look.Face(segment).StarColors[stars - 1]) : 0;
                // Every segment lights the same star count, each star at that segment's color. A
                // red-only star at 255 draws 20 mA, so three such stars draw 60 mA.
                moment += stars * perStar;
            }
            if (look.AccentLight)
                for (int lip = 0; lip < layout.Lips.Count; lip++)
                    moment += (layout.Lips[lip].Stop - layout.Lips[lip].Start) * Led(look.Face(lip).LipColor);
            // Only the largest single moment counts; statuses are never shown together.
            setAtFull = Math.Max(setAtFull, moment);
        }
        // Set draw uses the brightness the device actually writes (after
        // quantization) — the estimate never overstates by continuing a
        // clamped slider.
        var byte255 = Math.Round(Math.Clamp(look.BrightnessPercent, 10, 100) * 255 / 100.0);
        // byte255 is a double, so this divides without truncation. At 50 % it gives round(127.5) =
        // 128 under banker's rounding, then 128/255 ≈ 0.502.
        double shownBrightness = byte255 / 255;
        // The board draw is added after scaling, since brightness does not change it. For example,
        // 600 mA at full and 50 % gives 80 + 600 × 128/255 ≈ 381 mA.
        return (int)Math.Round(BoardMilliamps + setAtFull * shownBrightness);
    }

    /// <summary>Over the switch's rating.</summary>
    public static bool IsOverLimit(int milliamps) => milliamps > LimitMilliamps;

    /// <summary>
    /// A white LED at 255,255,255 draws 60 mA; current is linear in each channel value.
    /// </summary>
    private static double Led(Rgb c) => ChannelMilliamps * (c.R + c.G + c.B) / 255;

    /// <summary>Every level the meter can show.</summary>
    private static readonly Status[] Shown =
        [Status.Free, Status.Away, Status.Focus, Status.OnACall, Status.InAMeeting,
         Status.Presenting, Status.DoNotDisturb, Status.Camera];
}
