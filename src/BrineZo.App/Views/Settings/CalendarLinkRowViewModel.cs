/*
 * Drives the settings row for private iCal calendar links. Each call fetches the link source
 * through a delegate, and that source may be missing. Update rebuilds the Links collection from
 * the source's stored links and chooses a badge from the link count, the enabled flag and the
 * reported health. The Test, Add, Remove and Retry commands go through the same source. Add,
 * Remove and Retry then call Update themselves, so the row changes at once instead of waiting for
 * the next outside refresh. Busy is set around the awaited calls, and Message with
 * MessageIsProblem hold the outcome of the last test or add.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using BrineZo.App.Services;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Calendar;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

public sealed partial class CalendarLinkRowViewModel : SourceRowViewModel
{
    /// <summary>
    /// When this delegate returns null, Update shows an empty list and every command returns
    /// without acting.
    /// </summary>
    private readonly Func<CalendarLinkSource?> _source;
    /// <summary>
    /// The owner window may be null; it is handed to the confirm dialog as is.
    /// </summary>
    private readonly Func<Window?> _owner;

    public CalendarLinkRowViewModel(Func<CalendarLinkSource?> source, Func<Window?> owner)
        : base(SourceKind.CalendarLink, "Calendar links", "Calendar")
    {
        _source = source;
        _owner = owner;
        GuideId = "S6";
    }

    public ObservableCollection<CalendarLinkItemViewModel> Links { get; } = [];

    public static readonly Uri GoogleHelp = new("https://support.google.com/calendar/answer/37648");

    public const string WhereToFind =
        "Google Calendar (on a computer): Settings (gear) › Settings › under Settings for my calendars pick the calendar › Integrate calendar › copy Secret address in iCal format.\n\nOutlook on the web: Settings › Calendar › Shared calendars › Publish a calendar › pick the calendar and Can view all details › Publish › copy the ICS link.\n\niCloud: in Calendar, share the calendar › turn on Public Calendar › copy the link.\n\nKeep the link private: anyone who has it can read the calendar. BrineZo checks it every minute; Google and Outlook can take a few minutes to publish a new event.";

    [ObservableProperty] public partial string LinkText { get; set; } = "";

    [ObservableProperty] public partial bool HasLink { get; set; }

    [ObservableProperty] public partial bool CanAdd { get; set; } = true;

    [ObservableProperty] public partial string? Message { get; set; }

    [ObservableProperty] public partial bool MessageIsProblem { get; set; }

    [ObservableProperty] public partial bool Busy { get; set; }

    [ObservableProperty] public partial bool ShowRetry { get; set; }

    public string HelpText => WhereToFind;

    public override void Update(SourceState? state, bool enabled)
    {
        // A missing source and a source with no links both give an empty list, which leads to the
        // "Not set" badge below.
        IReadOnlyList<CalendarLinkInfo> links = _source()?.Links ?? [];
        HasLink = links.Count > 0;
        // Adding is disabled as soon as the count equals the limit, not only when it goes past it.
        CanAdd = links.Count < CalendarLinkSource.MaxLinks;
        List<CalendarLinkItemViewModel> fresh = [.. links.Select(l => new CalendarLinkItemViewModel(
            l.Id, l.Label, l.Masked, l.Status, l.Health == SourceHealth.Error))];
        // The collection is replaced only when the new items differ by their Equals, so an
        // unchanged list raises no collection change notifications.
        if (!Links.SequenceEqual(fresh))
        {
            Links.Clear();
            foreach (CalendarLinkItemViewModel item in fresh)
                Links.Add(item);
        }
        Help = "Paste the private (secret) iCal link of any calendar: Google, Outlook, iCloud. Busy events light the meter. Add as many as you use.";
        Problem = null;
        ShowRetry = false;
        // Having no links is checked first, so a row with no links reads "Not set" even when it is
        // disabled.
        if (!HasLink)
        {
            Badge = "Not set";
            BadgeKind = BadgeKind.Neutral;
        }
        else if (!enabled || state is null || state.Health == SourceHealth.Off)
        {
            // This branch covers three cases: the row is disabled, no state has arrived yet, or
            // the source reports Off.
            Badge = "Off";
            BadgeKind = BadgeKind.Neutral;
        }
        else if (state.Health == SourceHealth.Error)
        {
            Badge = "Can't reach a calendar";
            BadgeKind = BadgeKind.Problem;
            // The retry command is offered only in the error case; every other branch leaves it
            // hidden.
            ShowRetry = true;
        }
        else if (state.Health == SourceHealth.Waiting)
        {
            Badge = "Checking…";
            BadgeKind = BadgeKind.Neutral;
        }
        else
        {
            // Any other health value shows the source's own detail text as an OK badge.
            Badge = state.Detail;
            BadgeKind = BadgeKind.Ok;
        }
    }

    [RelayCommand]
    private async Task Test()
    {
        CalendarLinkSource? s = _source();
        if (s is null)
            return;

        Busy = true;
        // Testing only checks the pasted text; nothing is stored and Update is not called.
        CalendarLinkCheck result = await s.TestAsync(LinkText);
        Busy = false;
        Message = result.Ok ? $"Found \"{result.Label}\": {result.EventsToday} event(s) in the next day." : result.Message;
        MessageIsProblem = !result.Ok;
    }

    [RelayCommand]
    private async Task Add()
    {
        CalendarLinkSource? s = _source();
        if (s is null)
            return;

        Busy = true;
        CalendarLinkCheck result = await s.AddAsync(LinkText);
        Busy = false;
        // The problem flag is set before the message, so a bound view never shows the new text
        // with the old flag.
        MessageIsProblem = !result.Ok;
        Message = result.Ok ? $"Added \"{result.Label}\"." : result.Message;
        if (result.Ok)
            LinkText = "";
        // Passing true for enabled means a freshly added link shows a health-based badge unless
        // the state is null or Off.
        Update(s.State, true);
    }

    [RelayCommand]
    private async Task Remove(CalendarLinkItemViewModel link)
    {
        CalendarLinkSource? s = _source();
        if (s is null)
            return;
        // If the user declines the dialog, the method returns and the link is kept.
        if (!await ConfirmDialog.AskAsync(
            _owner(),
            $"Remove {link.Label}?",
            "BrineZo forgets this link and stops reading the calendar.",
            "Remove",
            true))
            return;

        s.Remove(link.Id);
        // Clearing the message stops an earlier add or test result from lingering after the
        // removal.
        Message = null;
        Update(s.State, true);
    }

    [RelayCommand]
    private async Task Retry()
    {
        CalendarLinkSource? s = _source();
        if (s is not null)
        {
            // Update runs only after the fetch completes, so the badge shows the new health.
            await s.FetchAsync();
            Update(s.State, true);
        }
    }

    [RelayCommand]
    private void OpenGoogleHelp() => AppLinks.Open(GoogleHelp);
}
