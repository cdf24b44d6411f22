using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BrineZo.App.Services;
using BrineZo.App.Views;
using BrineZo.App.Views.Settings;
using BrineZo.Core;

namespace BrineZo.Tests.Settings;

[Collection("Settings")]
public sealed class SettingsWindowTests
{
    /// <summary>The six pages as App.OpenSettings builds them, over a window of their own.</summary>
    internal static (SettingsWindow Window, SettingsViewModel Model) Open(SettingsHarness h)
    {
        SettingsWindow? window = null;
        var model = new SettingsViewModel(
        [
            new MetersPageViewModel(h.Controller, h.Commands, h.Setup, owner: () => window),
            new SourcesPageViewModel(h.Controller, new SourceManager(h.Controller, []), () => window),
            new LevelsPageViewModel(h.Controller, owner: () => window),
            new HoldPageViewModel(h.Controller),
            new LookPageViewModel(h.Controller, (_, _) => Task.FromResult<string?>(null),
                (_, _, _) => Task.FromResult(true), () => Task.FromResult(true)),
            new AboutPageViewModel(h.Controller, h.Commands, new AboutPageTests.AutoStart(), _ => Task.CompletedTask),
        ]);
        model.Update(h.Controller.Snapshot);
        window = new SettingsWindow { DataContext = model };
        return (window, model);
    }

    [AvaloniaFact]
    public void Opens_on_each_page_asked_for_and_a_close_only_hides_it()
    {
        using var h = new SettingsHarness();
        var (window, model) = Open(h);
        window.ShowAndFocus();
        foreach (var (page, view) in new (SettingsPage, Type)[]
        {
            (SettingsPage.Sources, typeof(SourcesPage)), (SettingsPage.Levels, typeof(LevelsPage)),
            (SettingsPage.Hold, typeof(HoldPage)), (SettingsPage.Look, typeof(LookPage)),
            (SettingsPage.About, typeof(AboutPage)), (SettingsPage.Meters, typeof(MetersPage)),
        })
        {
            model.Show(page);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal(page, model.Current!.Page);
            Assert.Single(window.GetVisualDescendants(), v => v.GetType() == view);
        }

        window.Close();
        Assert.False(window.IsVisible);
        window.ShowAndFocus();
        Assert.True(window.IsVisible);
        window.AllowClose = true;
        window.Close();
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public async Task A_page_that_may_not_be_left_keeps_the_window_on_it()
    {
        using var h = new SettingsHarness();
        var stay = new Stay();
        var model = new SettingsViewModel([stay, new HoldPageViewModel(h.Controller)]);
        model.Show(SettingsPage.Hold);
        await Task.Yield();
        Assert.Same(stay, model.Current);
        Assert.Same(stay, model.Selected);
        Assert.Equal(0, stay.LeftCount);
    }

    private sealed class Stay : PageViewModel
    {
        public int LeftCount;
        public override SettingsPage Page => SettingsPage.Look;
        public override string Title => "Stay";
        public override string Description => "";
        public override Task<bool> CanLeaveAsync() => Task.FromResult(false);
        public override void Left() => LeftCount++;
    }
}
