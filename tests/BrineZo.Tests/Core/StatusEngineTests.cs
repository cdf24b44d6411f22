using BrineZo.Core;
using BrineZo.Core.Settings;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Core;

/// <summary>The shown level and why: sources' signals through the level map, combine mode, holds,
/// the camera flash and pause.</summary>
public sealed class StatusEngineTests
{
    private static readonly DateTimeOffset T0 = new(2025, 3, 4, 9, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(CombineMode.HighestWins, Status.DoNotDisturb, SourceId.Agents)]
    [InlineData(CombineMode.Ranked, Status.Focus, SourceId.Microphone)]
    public void Shown_level_comes_from_the_sources_through_the_map_and_combine_mode(
        CombineMode mode, Status shown, SourceId winner)
    {
        var settings = SettingsNormalizer.Normalize(new AppSettings
        {
            Levels = new LevelsSection
            {
                CombineMode = mode,
                Overrides = new Dictionary<string, Status?> { ["Microphone.InUse"] = Status.Focus },
            },
        });
        var engine = new StatusEngine(settings.ToEngine());
        engine.Report(SourceId.Microphone, ["InUse"]);
        engine.Report(SourceId.Calendar, ["Busy", "Free"]);
        engine.Report(SourceId.Agents, [Signal.Agents.WorkingName(6)]);
        engine.Report(SourceId.Slack, ["Typing"]);     // ranked above the microphone, but no opinion

        var why = engine.Explain(T0);

        Assert.Equal((shown, EngineMode.Automatic, winner), (why.Shown, why.Mode, why.Winner));
        Assert.Single(why.Sources, s => s.Won);
        Assert.Null(why.Sources.Single(s => s.Source == SourceId.Slack).Level);
        Assert.Equal(Status.InAMeeting, why.Sources.Single(s => s.Source == SourceId.Calendar).Level);
        Assert.Equal(shown, engine.Evaluate(T0));
    }

    [Fact]
    public void A_cleared_source_stops_counting_and_an_empty_combine_has_no_winner()
    {
        var engine = new StatusEngine();
        engine.Report(SourceId.Slack, ["Dnd"]);
        engine.ClearSource(SourceId.Slack);

        var why = engine.Explain(T0);

        Assert.Equal(Status.Free, why.Shown);
        Assert.Null(why.Winner);
        Assert.Empty(why.Sources);
    }

    [Theory]
    [InlineData(HoldMode.UntilNextChange, Status.Away, Status.InAMeeting)]
    [InlineData(HoldMode.ForDuration, Status.OnACall, Status.InAMeeting)]
    [InlineData(HoldMode.UntilCleared, Status.Away, Status.Away)]
    public void A_manual_hold_ends_as_its_mode_says(HoldMode mode, Status afterTime, Status afterChange)
    {
        var engine = new StatusEngine(new EngineSettings { HoldMode = mode, HoldDuration = TimeSpan.FromMinutes(30) });
        engine.Report(SourceId.Microphone, ["InUse"]);
        engine.SetManual(Status.Away, T0);

        var held = engine.Explain(T0);
        Assert.Equal((Status.Away, EngineMode.Manual, (Status?)Status.Away), (held.Shown, held.Mode, held.ManualLevel));
        Assert.Equal(mode == HoldMode.ForDuration ? T0.AddMinutes(30) : null, held.HoldEndsAt);
        Assert.Equal(Status.Away, engine.Evaluate(T0.AddMinutes(29)));

        Assert.Equal(afterTime, engine.Evaluate(T0.AddMinutes(30)));
        engine.Report(SourceId.Calendar, ["Busy"]);
        Assert.Equal(afterChange, engine.Evaluate(T0.AddMinutes(31)));

        engine.Resume();
        Assert.Equal(Status.InAMeeting, engine.Evaluate(T0.AddMinutes(32)));
        Assert.False(engine.IsManualHolding);
    }

    [Fact]
    public void A_manual_flash_runs_its_time_then_gives_back_the_hold_before_it()
    {
        var clock = new FakeTimeProvider(T0);
        var engine = new StatusEngine(new EngineSettings { ManualFlashFor = TimeSpan.FromSeconds(60) }, clock);
        engine.SetManual(Status.Presenting, T0);
        engine.SetManual(Status.Camera, T0);

        var flash = engine.Explain(T0);
        Assert.Equal((Status.Camera, T0.AddSeconds(60)), (flash.Shown, flash.FlashEndsAt));

        clock.Advance(TimeSpan.FromSeconds(60));
        var after = engine.Explain(clock.GetUtcNow());
        Assert.Equal((Status.Presenting, EngineMode.Manual), (after.Shown, after.Mode));
    }

    [Fact]
    public void The_camera_flashes_settles_and_flashes_again_when_it_comes_back()
    {
        var clock = new FakeTimeProvider(T0);
        var engine = new StatusEngine(new EngineSettings { CameraFlashFor = TimeSpan.FromSeconds(10) }, clock);
        engine.Report(SourceId.Webcam, ["InUse"]);

        var flash = engine.Explain(T0);
        Assert.Equal((Status.Camera, true, T0.AddSeconds(10)), (flash.Shown, flash.CameraOn, flash.FlashEndsAt));

        clock.Advance(TimeSpan.FromSeconds(10));
        var settled = engine.Explain(clock.GetUtcNow());
        Assert.Equal((Status.InAMeeting, SourceId.Webcam), (settled.Shown, settled.Winner));
        Assert.Null(settled.FlashEndsAt);

        engine.Report(SourceId.Webcam, []);
        engine.Report(SourceId.Webcam, ["InUse"]);
        Assert.Equal(Status.Camera, engine.Evaluate(clock.GetUtcNow()));

        engine.Settings = engine.Settings with { CameraFlashFor = null };     // the flash timer off
        clock.Advance(TimeSpan.FromHours(1));
        Assert.Equal(Status.Camera, engine.Evaluate(clock.GetUtcNow()));
    }

    [Theory]
    [InlineData(Status.Focus, Status.InAMeeting, EngineMode.CameraOverManual)]
    [InlineData(Status.DoNotDisturb, Status.DoNotDisturb, EngineMode.Manual)]
    public void The_camera_wins_over_a_hold_while_it_flashes_and_after_only_over_a_lower_one(
        Status held, Status settled, EngineMode settledMode)
    {
        var clock = new FakeTimeProvider(T0);
        var engine = new StatusEngine(new EngineSettings(), clock);
        engine.SetManual(held, T0);
        engine.Report(SourceId.TeamsLocal, ["CameraOn"]);

        var flash = engine.Explain(T0);
        Assert.Equal((Status.Camera, EngineMode.CameraOverManual), (flash.Shown, flash.Mode));

        clock.Advance(TimeSpan.FromSeconds(10));
        var after = engine.Explain(clock.GetUtcNow());
        Assert.Equal((settled, settledMode, (Status?)held), (after.Shown, after.Mode, after.ManualLevel));
    }

    [Fact]
    public void Pause_shows_off_and_drops_the_hold_until_syncing_resumes_or_a_hold_is_set()
    {
        var engine = new StatusEngine();
        engine.Report(SourceId.Slack, ["Dnd"]);
        engine.SetManual(Status.Focus, T0);
        engine.Pause();

        var paused = engine.Explain(T0);
        Assert.Equal((Status.Off, EngineMode.Paused, (Status?)null), (paused.Shown, paused.Mode, paused.ManualLevel));
        Assert.False(engine.IsManualHolding);

        engine.ResumeSyncing();
        Assert.Equal(Status.DoNotDisturb, engine.Evaluate(T0));

        engine.Pause();
        engine.SetManual(Status.Away, T0);
        Assert.Equal((Status.Away, false), (engine.Evaluate(T0), engine.IsPaused));
    }

    [Fact]
    public void The_trace_records_changes_only_names_the_winning_signal_and_keeps_the_newest()
    {
        var engine = new StatusEngine();
        engine.Report(SourceId.Slack, ["Dnd"]);
        Assert.True(engine.Trace.Record(T0, engine.Explain(T0)));
        Assert.False(engine.Trace.Record(T0.AddMinutes(1), engine.Explain(T0)));

        // A signal outside the shapes the product writes is not echoed into the log.
        engine.Settings = engine.Settings with
        {
            Map = LevelMap.Default.With(new SignalKey(SourceId.Calendar, "Busy now!"), Status.DoNotDisturb),
        };
        engine.ClearSource(SourceId.Slack);
        engine.Report(SourceId.Calendar, ["Busy now!"]);
        Assert.True(engine.Trace.Record(T0.AddMinutes(2), engine.Explain(T0), new NightEffect(true, false, 20)));

        Assert.Equal(
            ["Slack.Dnd", "Calendar.(unreadable)"],
            engine.Trace.Entries().Select(e => $"{e.Source}.{e.Signal}"));
        Assert.EndsWith("level 6 DoNotDisturb  Automatic  Calendar.(unreadable)  hold -  night dim 20%",
            engine.Trace.Lines()[^1]);

        var ring = new DecisionTrace(2);
        foreach (var level in new[] { Status.Away, Status.Focus, Status.OnACall })
            ring.Record(T0, new Explanation(level, EngineMode.Automatic, null, HoldMode.UntilNextChange, null,
                CombineMode.HighestWins, []));
        Assert.Equal([Status.Focus, Status.OnACall], ring.Entries().Select(e => e.Level));
    }
}
