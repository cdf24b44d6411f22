using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Core.Wled;
using BrineZo.Tests.Meters;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Tests.App;

public sealed class AppControllerTests
{
    [Fact]
    public async Task ASourcesReportChangesTheSnapshotAndTheMetersLevel()
    {
        await using var app = new AppHarness(meter: true);
        var slack = new TestSource(SourceKind.Slack);
        await using var sources = new SourceManager(app.Controller, [slack], NullLogger<SourceManager>.Instance);
        await app.StartAsync();
        await Wait.Until(() => slack.Running);

        slack.Report(SourceId.Slack, "Huddle");

        await Wait.Until(() => app.Controller.Snapshot.Meters.Single().Showing == Status.OnACall);
        var snapshot = app.Controller.Snapshot;
        Assert.Equal((Status.OnACall, SourceId.Slack), (snapshot.Why.Shown, snapshot.Why.Winner));
        Assert.Equal(SourceHealth.Ok, Assert.Single(snapshot.Sources).Health);
        Assert.Equal((int)Status.OnACall + 1, app.Meter!.Preset);
        Assert.Contains(app.Controller.EngineTrace(), line => line.Contains("Slack.Huddle"));
    }

    [Fact]
    public async Task ASourceSwitchedOffStopsAndLeavesNothingLit()
    {
        await using var app = new AppHarness();
        var slack = new TestSource(SourceKind.Slack);
        await using var sources = new SourceManager(app.Controller, [slack], NullLogger<SourceManager>.Instance);
        await app.StartAsync();
        await Wait.Until(() => slack.Running);
        slack.Report(SourceId.Slack, "Dnd");
        await Wait.Until(() => app.Controller.Snapshot.Why.Shown == Status.DoNotDisturb);

        await app.Controller.UpdateSettingsAsync(s => s with { Sources = s.Sources with { Slack = new Toggle { Enabled = false } } });

        await Wait.Until(() => app.Controller.Snapshot.Why.Shown == Status.Free);
        Assert.False(slack.Running);
        Assert.Equal(SourceHealth.Off, Assert.Single(app.Controller.Snapshot.Sources).Health);
    }

    /// <summary>Every kind of source has its setting; the ones on by default start with the program.</summary>
    [Theory]
    [InlineData(SourceKind.Camera, true)]
    [InlineData(SourceKind.Microphone, true)]
    [InlineData(SourceKind.TeamsApp, true)]
    [InlineData(SourceKind.Microsoft365, true)]
    [InlineData(SourceKind.Slack, true)]
    [InlineData(SourceKind.CalendarLink, true)]
    [InlineData(SourceKind.Google, true)]
    [InlineData(SourceKind.Plugins, false)]
    [InlineData(SourceKind.Agents, false)]
    public void EveryKindOfSourceRunsAsItsSettingSays(SourceKind kind, bool byDefault)
    {
        var settings = new AppSettings();
        Assert.Equal(byDefault, SourceManager.Enabled(kind, settings));
        var off = settings with
        {
            Sources = settings.Sources with
            {
                Camera = new CameraSection { Enabled = false },
                Microphone = settings.Sources.Microphone with { Enabled = false },
                TeamsLocal = new Toggle { Enabled = false },
                Microsoft = new MicrosoftSection { UsePresence = false, UseCalendar = false },
                Slack = new Toggle { Enabled = false },
                CalendarLink = settings.Sources.CalendarLink with { Enabled = false },
            },
        };
        Assert.Equal(kind == SourceKind.Google, SourceManager.Enabled(kind, off));
        var on = settings with
        {
            Plugins = settings.Plugins with { Enabled = true },
            Sources = settings.Sources with { Agents = settings.Sources.Agents with { Enabled = true } },
        };
        Assert.True(SourceManager.Enabled(kind, on));
    }

    [Fact]
    public async Task AManualLevelFromTheTrayHoldsUntilItsTimeIsUp()
    {
        await using var app = new AppHarness(settings: s => s with { Hold = new HoldSection { Mode = HoldMode.ForDuration, DurationMinutes = 5 } });
        await app.StartAsync();

        app.Commands.SetManual(Status.Focus);

        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Manual);
        Assert.Equal((Status.Focus, app.Time.GetUtcNow().AddMinutes(5)),
            (app.Controller.Snapshot.Why.Shown, app.Controller.Snapshot.Why.HoldEndsAt));
        app.Time.Advance(TimeSpan.FromMinutes(5) - TimeSpan.FromSeconds(1));
        await app.Controller.TickAsync();
        Assert.Equal(Status.Focus, app.Controller.Snapshot.Why.Shown);
        app.Time.Advance(TimeSpan.FromSeconds(2));
        await app.Controller.TickAsync();
        Assert.Equal((Status.Free, EngineMode.Automatic), (app.Controller.Snapshot.Why.Shown, app.Controller.Snapshot.Why.Mode));
    }

    [Fact]
    public async Task PauseTurnsTheMeterOffAndResumeBringsTheStatusBack()
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();
        await app.PresetsWrittenAsync();
        app.Commands.SetManual(Status.Away);
        await Wait.Until(() => app.Meter!.Preset == (int)Status.Away + 1);

        app.Commands.TogglePause();
        await Wait.Until(() => !app.Meter!.On && app.Controller.Snapshot.Why.Mode == EngineMode.Paused);
        Assert.Equal((Status.Off, EngineMode.Paused, null), (app.Controller.Snapshot.Why.Shown, app.Controller.Snapshot.Why.Mode, app.Controller.Snapshot.Why.ManualLevel));

        var off = app.Meter!.Posts.Count;
        app.Commands.TogglePause();
        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Automatic && app.Shown(off).Contains((int)Status.Free + 1));
        app.Commands.SetManual(Status.Focus);
        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Manual);
        app.Commands.ResumeAutomatic();
        await Wait.Until(() => app.Controller.Snapshot.Why.Mode == EngineMode.Automatic);
        Assert.Equal(Status.Free, app.Controller.Snapshot.Why.Shown);
    }

    [Fact]
    public async Task FlashToFindItHoldsThroughTheTicksThenTheLevelComesBack()
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();
        await app.PresetsWrittenAsync();
        await Wait.Until(() => app.Meter!.Preset == (int)Status.Free + 1);

        var identify = app.Commands.IdentifyMeterAsync(FakeMeter.Mac);
        await Wait.Until(() => app.Meter!.Preset == (int)Status.Camera + 1);
        for (var i = 0; i < 2; i++)
        {
            app.Time.Advance(TimeSpan.FromSeconds(1));
            await app.Controller.TickAsync();
        }
        Assert.Equal((int)Status.Camera + 1, app.Meter!.Preset);

        // The flash's wait may start after the meter shows it: time moves on until it ends.
        await Wait.Until(() => { app.Time.Advance(TimeSpan.FromSeconds(1)); return identify.IsCompleted; });
        await identify;
        await Wait.Until(() => app.Meter!.Preset == (int)Status.Free + 1);
    }

    [Fact]
    public async Task SettingsAreSavedOnceAndNotWhenNothingChanged()
    {
        await using var app = new AppHarness();
        await app.StartAsync();
        var changed = 0;
        app.Controller.SettingsChanged += _ => changed++;

        await app.Controller.UpdateSettingsAsync(s => s with { Hold = s.Hold with { DurationMinutes = 15 } });
        Assert.Equal(15, new SettingsStore(app.SettingsPath).Load().Settings.Hold.DurationMinutes);
        File.Delete(app.SettingsPath);
        await app.Controller.UpdateSettingsAsync(s => s);
        await app.Controller.UpdateSettingsAsync(s => s with { Hold = s.Hold with { DurationMinutes = 15 } });

        Assert.False(File.Exists(app.SettingsPath));
        Assert.Equal(1, changed);
        Assert.Equal(TimeSpan.FromMinutes(15), app.Controller.Snapshot.Settings.ToEngine().HoldDuration);
    }

    [Theory]
    [InlineData("tap", "tap", Status.Away)]
    [InlineData("hold", "hold", Status.Free)]
    [InlineData("double", "double-tap", Status.Camera)]
    public async Task ATouchOnTheMeterHoldsItsLevelAndTellsThePlugins(string touch, string gesture, Status level)
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();
        await app.PresetsWrittenAsync();
        var told = new TaskCompletionSource<string>();
        app.Controller.MeterTouched += g => told.TrySetResult(g);

        await (touch switch { "tap" => app.Meter!.Tap(), "hold" => app.Meter!.Hold(), _ => app.Meter!.DoubleTap() });

        Assert.Equal(gesture, await told.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal((EngineMode.Manual, level), (app.Controller.Snapshot.Why.Mode, app.Controller.Snapshot.Why.ManualLevel));
    }

    [Fact]
    public async Task TheLooksPresetsWrittenToTheMeterAreRemembered()
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();

        await Wait.Until(() => new SettingsStore(app.SettingsPath).Load().Settings.Meters.Single().PresetsHash is not null);
        Assert.True(app.Controller.Snapshot.Meters.Single().PresetsUpToDate);
    }

    [Fact]
    public async Task ShutdownTurnsTheMetersOffOnceAndNothingRelightsThem()
    {
        await using var app = new AppHarness(meter: true);
        await app.StartAsync();
        var before = app.Meter!.Posts.Count;

        var first = app.Controller.ShutdownAsync("quit", TimeSpan.FromSeconds(2));
        var again = app.Controller.ShutdownAsync("shutdown requested", TimeSpan.FromSeconds(2));
        await first;

        Assert.Same(first, again);
        Assert.False(app.Meter.On);
        Assert.Single(app.Meter.Posts.Skip(before), p => p["on"]?.GetValue<bool>() == false);
        await app.Controller.ReportAsync(SourceId.Slack, ["Dnd"]);
        await app.Controller.TickAsync();
        Assert.Empty(app.Shown(before));
        Assert.False(app.Meter.On);
    }

    [Fact]
    public async Task AnAlertIsLeftOutWhilePausedFlashingOrWithoutAMeter()
    {
        await using var app = new AppHarness();
        await app.StartAsync();

        Assert.Equal(AlertOutcome.Off, await app.Controller.ShowAlertAsync(PluginEffect.LipPulse, null, TimeSpan.FromSeconds(1)));
        await app.Controller.SetManualAsync(Status.Camera);
        Assert.Equal(AlertOutcome.Flash, await app.Controller.ShowAlertAsync(PluginEffect.LipPulse, null, TimeSpan.FromSeconds(1)));
        await app.Controller.SetPausedAsync(true);
        Assert.Equal(AlertOutcome.Paused, await app.Controller.ShowAlertAsync(PluginEffect.LipPulse, null, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public async Task TheNightScheduleTurnsTheMeterOffUntilItsEnd()
    {
        var from = TimeOnly.FromDateTime(DateTime.Now).AddMinutes(-1);
        await using var app = new AppHarness(meter: true, settings: s => s with
        {
            Look = s.Look with { Night = new NightSection { Enabled = true, From = from, To = from.AddHours(2), Action = NightAction.Off } },
        });
        await app.StartAsync();

        var night = app.Controller.Snapshot.Night;
        Assert.Equal((true, NightAction.Off), (night.Active, night.Action));
        Assert.Equal(app.Controller.Settings.Look.Night.To, TimeOnly.FromDateTime(night.Until!.Value.DateTime));
        Assert.False(app.Meter!.On);
        Assert.Equal(Status.Free, app.Controller.Snapshot.Why.Shown);
    }
}
