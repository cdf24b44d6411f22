using BrineZo.Core;
using BrineZo.Core.Wled;

namespace BrineZo.Tests.Core;

/// <summary>Meter taps: a preset the meter reports is a tap, a hold, a double tap or our own echo.</summary>
public sealed class TapDetectorTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 4, 9, 0, 0, TimeSpan.Zero);

    /// <summary>A detector that has seen the meter on Free and then sent it Away.</summary>
    private static TapDetector ShowingAway()
    {
        var taps = new TapDetector();
        Assert.Null(taps.Observe(Presets.Free, T0));          // the first report is a baseline
        taps.Sent(Status.Away, T0);
        Assert.True(taps.AwaitingEcho);
        Assert.Null(taps.Observe(Presets.Away, T0.AddMilliseconds(200)));   // our own echo
        Assert.False(taps.AwaitingEcho);
        return taps;
    }

    [Fact]
    public void A_tap_a_hold_and_a_double_tap_each_read_as_their_level()
    {
        var taps = ShowingAway();

        Assert.Equal(Status.Focus, taps.Observe(3, T0.AddSeconds(2)));
        Assert.Equal(MeterTouch.Tap, taps.LastTouch);

        Assert.Equal(Status.Free, taps.Observe(Presets.FreeHold, T0.AddSeconds(4)));
        Assert.Equal(MeterTouch.Hold, taps.LastTouch);
        Assert.Null(taps.Observe(Presets.FreeHold, T0.AddSeconds(5)));      // re-reported while held

        Assert.Equal(Status.Camera, taps.Observe(Presets.Camera, T0.AddSeconds(6)));
        Assert.Equal(MeterTouch.DoubleTap, taps.LastTouch);
    }

    [Fact]
    public void A_second_hold_inside_the_repeat_gap_is_swallowed()
    {
        var taps = ShowingAway();
        Assert.Equal(Status.Free, taps.Observe(Presets.FreeHold, T0.AddSeconds(2)));
        Assert.Equal(Status.InAMeeting, taps.Observe(5, T0.AddSeconds(2.5)));

        Assert.Null(taps.Observe(Presets.FreeHold, T0.AddSeconds(3)));
        Assert.Equal(Status.InAMeeting, taps.Observe(5, T0.AddSeconds(3.5)));
        Assert.Equal(Status.Free, taps.Observe(Presets.FreeHold, T0.AddSeconds(5)));
    }

    [Theory]
    [InlineData(6, 9, Status.Presenting, MeterTouch.Set)]   // not one step on from Free: set there
    [InlineData(2, 11, Status.Away, MeterTouch.Tap)]        // our echo, too late to be taken as ours
    public void A_report_that_is_not_our_echo_reads_as_a_touch(int preset, double afterSeconds, Status level, MeterTouch touch)
    {
        var taps = new TapDetector();
        taps.Observe(Presets.Free, T0);
        taps.Sent(Status.Away, T0);

        Assert.Equal(level, taps.Observe(preset, T0.AddSeconds(afterSeconds)));
        Assert.Equal(touch, taps.LastTouch);
    }

    [Fact]
    public void A_tap_after_a_raw_send_steps_from_the_level_we_showed()
    {
        var taps = ShowingAway();
        taps.Sent(Status.Focus, T0.AddSeconds(1));
        taps.SentRaw(T0.AddSeconds(2));
        Assert.Null(taps.Observe(-1, T0.AddSeconds(2.5)));   // no preset while raw

        Assert.Equal(Status.OnACall, taps.Observe(4, T0.AddSeconds(4)));
        Assert.Equal(MeterTouch.Tap, taps.LastTouch);
    }

    [Fact]
    public void A_send_made_before_a_reconnect_is_still_taken_for_its_echo()
    {
        var taps = new TapDetector();
        Assert.Null(taps.Observe(-1, T0));      // a meter that shows no preset yet
        taps.Sent(Status.Free, T0);
        taps.Forget();                          // the link connects after the send
        Assert.Null(taps.Observe(-1, T0.AddMilliseconds(100)));

        Assert.Null(taps.Observe(Presets.Free, T0.AddMilliseconds(300)));
    }
}
