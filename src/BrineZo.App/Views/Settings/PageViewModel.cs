using System.Threading.Tasks;
using System.Windows.Input;
using BrineZo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// One of the fixed pages the settings window shows.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract SettingsPage Page { get; }

    public abstract string Title { get; }
    public abstract string Description { get; }

    /// <summary>
    /// Every snapshot. Controls are bound directly, so this must be a cheap refresh rather than
    /// recreating rows on every status change.
    /// </summary>
    public virtual void Update(AppSnapshot snapshot)
    { }

    /// <remarks>The window opened, this page is showing.</remarks>
    public virtual void Opened()
    { }

    /// <remarks>Somewhere else, which may mean the window closed. The other end of <see cref="Opened"/>.</remarks>
    public virtual void Left()
    { }

    /// <summary>Whether the page may be left.</summary>
    public virtual Task<bool> CanLeaveAsync() => Task.FromResult(true);

    /// <summary>An id for the page; its name by default.</summary>
    public virtual string? GuideId => Page.ToString();

    /// <summary>The text of the page's header button, if it has one.</summary>
    public virtual string? HeaderActionText => null;

    /// <summary>The command behind <see cref="HeaderActionText"/>.</summary>
    public virtual ICommand? HeaderAction => null;
}

/// <summary>A page that's only said what it'll hold, for until someone puts something there.</summary>
public sealed class PendingPageViewModel : PageViewModel
{
    /// <summary>
    /// Every value is fixed at construction; Update and the other hooks keep the do-nothing base
    /// behaviour.
    /// </summary>
    public PendingPageViewModel(SettingsPage page, string title, string description) =>
        (Page, Title, Description) = (page, title, description);

    public override SettingsPage Page { get; }
    public override string Title { get; }
    public override string Description { get; }
}
