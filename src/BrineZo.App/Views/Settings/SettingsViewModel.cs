using BrineZo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// The settings window: its fixed pages and the one showing. Moving to another page asks the
/// showing one whether it may be left, then tells it it was left and the new one it opened.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private bool _going;

    public SettingsViewModel(PageViewModel[] pages)
    {
        Pages = pages;
        // Current first, so picking it in the list is no move and nothing opens before the window.
        Current = pages.FirstOrDefault();
        Selected = Current;
        // The recipe rows' link to the AI agents row brings the Sources page up.
        if (pages.OfType<SourcesPageViewModel>().FirstOrDefault() is { } sources)
            sources.External.AgentsRowRequested += () => Show(SettingsPage.Sources);
    }

    public IReadOnlyList<PageViewModel> Pages { get; }

    /// <summary>The page showing.</summary>
    [ObservableProperty] public partial PageViewModel? Current { get; private set; }

    /// <summary>The page picked in the list; it becomes <see cref="Current"/> once the showing one
    /// lets go, and goes back to it if that one stays.</summary>
    [ObservableProperty] public partial PageViewModel? Selected { get; set; }

    /// <summary>Brings the given page up; the page already showing is told it opened again.</summary>
    public void Show(SettingsPage page)
    {
        var target = Pages.FirstOrDefault(p => p.Page == page);
        if (target is null) return;
        if (target == Current) target.Opened();
        else Selected = target;
    }

    /// <summary>Every snapshot goes to every page, showing or not, so each is current when it shows.</summary>
    public void Update(AppSnapshot snapshot)
    {
        foreach (var page in Pages)
            page.Update(snapshot);
    }

    partial void OnSelectedChanged(PageViewModel? value)
    {
        if (!_going && value is not null && value != Current)
            _ = GoAsync(value);
    }

    private async Task GoAsync(PageViewModel target)
    {
        _going = true;
        try
        {
            if (Current is { } leaving)
            {
                if (!await leaving.CanLeaveAsync())
                {
                    Selected = leaving;
                    return;
                }
                leaving.Left();
            }
            Current = Selected = target;
            target.Opened();
        }
        finally { _going = false; }
    }
}
