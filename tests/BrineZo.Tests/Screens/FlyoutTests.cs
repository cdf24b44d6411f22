using Avalonia.Headless.XUnit;
using BrineZo.App.Services;
using BrineZo.App.Views;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Tests.Settings;

namespace BrineZo.Tests.Screens;

[Collection("Settings")]
public sealed class FlyoutTests
{
    [AvaloniaFact]
    public async Task A_held_level_reads_on_the_flyout_with_its_chips_sources_and_alert()
    {
        using var h = new SettingsHarness();
        await h.Controller.SetManualAsync(Status.Focus);
        var snapshot = h.Controller.Snapshot with
        {
            HasMeter = true,
            Sources =
            [
                new SourceState(SourceKind.Camera, SourceHealth.Ok, "In use by Teams"),
                new SourceState(SourceKind.TeamsApp, SourceHealth.NeedsSignIn, "Not paired", "Pair again in Settings"),
                // Switched off in the settings: not listed.
                new SourceState(SourceKind.Agents, SourceHealth.Ok, "Idle"),
            ],
        };
        var flyout = new FlyoutViewModel(h.Commands);
        flyout.Update(snapshot);

        Assert.Equal(("MANUAL", "Focus", "Now showing · 2 of 6"), (flyout.ModeLabel, flyout.LevelName, flyout.Caption));
        Assert.Equal("Heads down, knock first", flyout.Detail);
        Assert.Equal("Holds until the next automatic change.", flyout.Hint);
        Assert.True(flyout.HasAction);
        Assert.False(flyout.NeedsMeter);
        Assert.True(flyout.SourcesDimmed);
        Assert.Equal(("held", "Pause syncing"), (flyout.ListeningSummary, flyout.FooterLabel));
        Assert.Equal(8, flyout.Chips.Count);
        Assert.Equal(Status.Focus, Assert.Single(flyout.Chips, c => c.IsSelected).Level);
        Assert.All(flyout.Chips, c => Assert.True(c.IsAvailable));
        Assert.Equal(("!", true), (flyout.Chips[7].Digit, flyout.Chips[7].IsCamera));
        Assert.Equal(["Camera", "Teams app"], flyout.Sources.Select(s => s.Name));
        Assert.Equal("Pair again in Settings", flyout.Sources[1].Detail);
        Assert.Equal("Teams app: Pair again in Settings", flyout.Alert);

        // The same snapshot again keeps every chip, so a focused chip keeps its focus.
        var chips = flyout.Chips.ToList();
        flyout.Update(snapshot);
        Assert.Equal(chips, flyout.Chips, ReferenceEqualityComparer.Instance);

        // No meter: the flyout offers setting one up, and the chips can't be picked.
        flyout.Update(snapshot with { HasMeter = false, Sources = [] });
        Assert.Equal((true, false, true), (flyout.NeedsMeter, flyout.HasAction, flyout.NoSources));
        Assert.Equal("Plug in your meter or check its Wi-Fi.", flyout.Hint);
        Assert.All(flyout.Chips, c => Assert.False(c.IsAvailable));
        Assert.Null(flyout.Alert);
    }

    [AvaloniaFact]
    public async Task An_Outlook_meeting_shows_on_the_Microsoft_365_row()
    {
        using var h = new SettingsHarness(new AppSettings { Sources = new SourcesSection { Microsoft = new MicrosoftSection { UseCalendar = true } } });
        var now = DateTimeOffset.Now;
        h.Controller.Calendar.Update(CalendarProvider.Outlook, [new CalendarEvent(now.AddMinutes(-5), now.AddMinutes(25), ShowAs.Busy)]);
        await h.Controller.TickAsync();
        h.Controller.SetSourceState(new SourceState(SourceKind.Microsoft365, SourceHealth.Ok, "Signed in"));
        var flyout = new FlyoutViewModel(h.Commands);
        flyout.Update(h.Controller.Snapshot);

        Assert.Equal("In a meeting", flyout.LevelName);
        Assert.Equal("4", Assert.Single(flyout.Sources, s => s.Name == "Microsoft 365").Value);
        Assert.Equal("1 active", flyout.ListeningSummary);
    }

    [AvaloniaFact]
    public async Task Its_buttons_reach_the_controller_and_the_shell()
    {
        using var h = new SettingsHarness();
        var flyout = new FlyoutViewModel(h.Commands);

        flyout.SetLevelCommand.Execute(Status.Presenting);
        await Until(() => h.Controller.Snapshot.Why.ManualLevel == Status.Presenting);
        flyout.ActionCommand.Execute(null);
        await Until(() => h.Controller.Snapshot.Why.ManualLevel is null);
        flyout.FooterCommand.Execute(null);
        await Until(() => h.Controller.Snapshot.Why.Mode == EngineMode.Paused);
        flyout.Update(h.Controller.Snapshot);
        Assert.Equal(("PAUSED", "Resume syncing", "paused"), (flyout.ModeLabel, flyout.FooterLabel, flyout.ListeningSummary));
        flyout.FooterCommand.Execute(null);
        await Until(() => h.Controller.Snapshot.Why.Mode == EngineMode.Automatic);

        flyout.AlertCommand.Execute(null);
        flyout.OpenMetersCommand.Execute(null);
        flyout.SetUpMeterCommand.Execute(null);
        flyout.OpenSettingsCommand.Execute(null);
        Assert.Equal(["settings Sources", "settings Meters", "wizard ", "settings "], h.Shell.Asked);
    }

    /// <summary>The commands return at once and the controller finishes on its own time.</summary>
    internal static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }
}
