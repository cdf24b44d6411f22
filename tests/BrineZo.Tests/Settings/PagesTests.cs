using Avalonia.Headless.XUnit;
using BrineZo.App.Services;
using BrineZo.App.Views;
using BrineZo.App.Views.Settings;
using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.Settings;

[Collection("Settings")]
public sealed class LevelsPageTests
{
    [AvaloniaFact]
    public async Task A_level_picked_for_a_row_and_the_combine_mode_are_saved_and_reset_after_confirming()
    {
        using var h = new SettingsHarness();
        var page = new LevelsPageViewModel(h.Controller);
        var row = page.Groups.SelectMany(g => g.Main).First(r => r.Selected!.Level != Status.DoNotDisturb);
        row.Selected = row.Choices.First(c => c.Level == Status.DoNotDisturb);
        await SourcesPageTests.Until(() => h.Saved.Levels.Overrides.Count > 0);
        page.Update(h.Controller.Snapshot);
        Assert.True(row.Changed);

        page.Ranked = true;
        await SourcesPageTests.Until(() => h.Saved.Levels.CombineMode == CombineMode.Ranked);

        ConfirmDialog.Answer = title => title == "Reset levels?";
        await page.ResetCommand.ExecuteAsync(null);
        await SourcesPageTests.Until(() => h.Saved.Levels.Overrides.Count == 0);
        page.Update(h.Controller.Snapshot);
        Assert.False(row.Changed);
    }

    [AvaloniaTheory]
    [InlineData("  ", "Type a word first.")]
    [InlineData("focus", "That keyword is already in the list.")]
    public async Task A_keyword_that_cant_be_added_says_why_and_stays_in_the_box(string typed, string error)
    {
        using var h = new SettingsHarness(new AppSettings { Calendar = new CalendarSection { FocusKeywords = ["Focus"] } });
        var page = new LevelsPageViewModel(h.Controller);
        page.NewKeyword = typed;
        page.AddKeywordCommand.Execute(null);
        Assert.Equal(error, page.KeywordError);
        Assert.Equal(typed, page.NewKeyword);
        page.NewKeyword = "Deep work";
        page.AddKeywordCommand.Execute(null);
        await SourcesPageTests.Until(() => h.Saved.Calendar.FocusKeywords.Count == 2);
        Assert.Null(page.KeywordError);
    }
}

[Collection("Settings")]
public sealed class HoldPageTests
{
    [AvaloniaTheory]
    [InlineData(30, 30)]
    [InlineData(7, 15)]
    [InlineData(500, 15)]
    public async Task The_hold_mode_and_its_minutes_are_saved_when_allowed(int typed, int saved)
    {
        using var h = new SettingsHarness(new AppSettings { Hold = new HoldSection { DurationMinutes = 15 } });
        var page = new HoldPageViewModel(h.Controller);
        page.ForDuration = true;
        await SourcesPageTests.Until(() => h.Saved.Hold.Mode == HoldMode.ForDuration);
        page.Minutes = typed;
        await Task.Delay(50);
        await SourcesPageTests.Until(() => h.Saved.Hold.DurationMinutes == saved);
        page.Update(h.Controller.Snapshot);
        Assert.True(page.ForDuration);
        Assert.False(page.UntilNextChange);
    }
}

[Collection("Settings")]
public sealed class LookPageTests
{
    [AvaloniaFact]
    public async Task A_star_color_is_picked_for_all_levels_or_one_and_reset_after_confirming()
    {
        using var h = new SettingsHarness();
        var resets = 0;
        var page = new LookPageViewModel(h.Controller, (_, _) => Task.FromResult<string?>("#12ab34"),
            (_, _, _) => Task.FromResult(++resets > 1), () => Task.FromResult(false));
        var teal = page.StarSwatches.Single(s => s.Name == "Teal");
        teal.PickCommand.Execute(null);
        await SourcesPageTests.Until(() => h.Saved.Look.StarColors.All(c => c == teal.Color));
        page.Update(h.Controller.Snapshot);
        Assert.True(teal.IsSelected);

        page.PerLevelColors = true;
        page.LevelColors[2].PickCommand.Execute(null);
        await page.CustomStarColorCommand.ExecuteAsync(null);
        Assert.Equal([teal.Color, teal.Color, "#12AB34", teal.Color, teal.Color, teal.Color], h.Saved.Look.StarColors);

        await page.ResetCommand.ExecuteAsync(null);
        Assert.Equal("#12AB34", h.Saved.Look.StarColors[2]);
        await page.ResetCommand.ExecuteAsync(null);
        Assert.Equal(new LookSection().StarColors, h.Saved.Look.StarColors);
    }

    [AvaloniaFact]
    public async Task A_color_too_dark_to_light_is_kept_only_if_the_person_says_so()
    {
        using var h = new SettingsHarness();
        var keep = false;
        var page = new LookPageViewModel(h.Controller, (_, _) => Task.FromResult<string?>("#101010"),
            (_, _, _) => Task.FromResult(false), () => Task.FromResult(keep));
        await page.CustomAccentColorCommand.ExecuteAsync(null);
        Assert.Equal(LookSection.SoftWhite, h.Saved.Look.LipColor);
        keep = true;
        await page.CustomAccentColorCommand.ExecuteAsync(null);
        Assert.Equal("#101010", h.Saved.Look.LipColor);
    }
}

[Collection("Settings")]
public sealed class AboutPageTests
{
    internal sealed class AutoStart : IAutoStart
    {
        public bool IsEnabled { get; private set; }
        public void SetEnabled(bool enabled) => IsEnabled = enabled;
    }

    [AvaloniaFact]
    public async Task The_update_channel_and_start_with_windows_are_saved_and_diagnostics_copied()
    {
        using var h = new SettingsHarness();
        var auto = new AutoStart();
        string? copied = null;
        var page = new AboutPageViewModel(h.Controller, h.Commands, auto, text => { copied = text; return Task.CompletedTask; });
        Assert.False(page.StartWithWindows);

        page.ChannelIndex = 1;
        await SourcesPageTests.Until(() => h.Saved.App.UpdateChannel == UpdateChannel.Beta);
        page.StartWithWindows = true;
        Assert.True(auto.IsEnabled);
        await SourcesPageTests.Until(() => h.Saved.App.StartWithWindows);

        _ = page.CopyDiagnosticsCommand.ExecuteAsync(null);
        Assert.Contains(Diagnostics.AppVersion, copied);
        Assert.Equal("Copied", page.CopyLabel);
        page.OpenSetupCommand.Execute(null);
        page.ReportProblemCommand.Execute(null);
        Assert.Equal(["wizard ", "report"], h.Shell.Asked);
    }
}
