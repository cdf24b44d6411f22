/*
 * Two view models drive the setup rows for the Slack and Microsoft 365 status sources. Each maps
 * the source's current state and health onto observable properties that the settings view binds
 * to: availability, signed-in flag, button label, badge text and kind, help text and problem note.
 * Each row holds a delegate rather than a source and calls it again in Update and in every
 * command. Update is the central step, and the sign-in and sign-out commands end by running it
 * again with the source's own State and enabled set to true. The Microsoft row also saves its two
 * switches through the controller, and a loading flag stops values copied from settings in Update
 * from being written back.
 */
using System.Runtime.CompilerServices;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources;
using BrineZo.Sources.Online;
using BrineZo.Sources.Online.Microsoft;
using BrineZo.Sources.Online.Slack;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// Slack's setup row: a sign-in, a badge for the workspace, and a note when
/// the workspace admin has to approve BrineZo first.
/// </summary>
public sealed partial class SlackRowViewModel : SourceRowViewModel
{
    /// <summary>
    /// Called again in Update and in each command. Update treats a null result as not available,
    /// and the commands return early on null.
    /// </summary>
    private readonly Func<SlackSource> source;

    public SlackRowViewModel(Func<SlackSource> source) : base(SourceKind.Slack, "Slack", "Slack")
    {
        this.source = source;
        GuideId = "S5";
    }

    [ObservableProperty] public partial bool Available { get; set; }
    [ObservableProperty] public partial bool SignedIn { get; set; }
    [ObservableProperty] public partial bool ShowSignIn { get; set; }
    [ObservableProperty] public partial string SignInLabel { get; set; } = "Sign in with Slack";
    [ObservableProperty] public partial bool Busy { get; set; }

    public override void Update(SourceState? state, bool enabled)
    {
        var slack = source();
        Available = slack?.Configured ?? false;
        Help = Available
            ? $"Huddles show {BrineZo.App.Services.Words.Name(BrineZo.Core.Status.OnACall, Labels)}; Do not disturb and snooze show {BrineZo.App.Services.Words.Name(BrineZo.Core.Status.DoNotDisturb, Labels)}. Your workspace admin may need to approve BrineZo."
            : "Huddles and Do not disturb from Slack. Coming in an update.";
        Problem = null;
        // A workspace alone is not enough: with Error health the row counts as signed out, so the
        // sign-in button shows again.
        SignedIn = slack?.Workspace is not null
            && state?.Health is (SourceHealth.Off or SourceHealth.Ok);
        // Busy keeps the button hidden while SignInAsync is still running.
        ShowSignIn = Available && !SignedIn && !Busy;
        // After a NeedsSignIn or Error health the button reads "Try again". Blocked keeps the
        // normal label and shows the admin note below.
        SignInLabel = state?.Health is (SourceHealth.NeedsSignIn or SourceHealth.Error) ? "Try again" : "Sign in with Slack";

        if (!Available)
        {
            Badge = "Coming soon";
            BadgeKind = BadgeKind.Neutral;
            return;
        }
        // A NeedsSignIn or Blocked health gets past this check even with no workspace, so the
        // badge shows the problem detail instead of "Not signed in".
        if (slack?.Workspace is null && state?.Health is not (SourceHealth.NeedsSignIn or SourceHealth.Blocked))
        {
            Badge = "Not signed in";
            BadgeKind = BadgeKind.Neutral;
            return;
        }
        // With no workspace, only NeedsSignIn or Blocked health reaches this point. When the
        // source is disabled, the badge reads "Off" even if there is a problem.
        if (!enabled || state is null || state.Health == SourceHealth.Off)
        {
            Badge = "Off";
            BadgeKind = BadgeKind.Neutral;
            return;
        }
        (Badge, BadgeKind) = state.Health switch
        {
            SourceHealth.Ok => ("Signed in to " + slack!.Workspace, BadgeKind.Ok),
            SourceHealth.NeedsSignIn => (state.Detail, BadgeKind.Problem),
            SourceHealth.Blocked => (state.Detail, BadgeKind.Problem),
            SourceHealth.Error => ("Error", BadgeKind.Problem),
            _ => (state.Detail, BadgeKind.Neutral)
        };
        if (state.Health == SourceHealth.Blocked)
            Problem = "Ask your Slack workspace admin to approve BrineZo, then sign in again.";
    }

    [RelayCommand]
    private async Task SignIn()
    {
        var slack = source();
        if (slack is null) return;
        Busy = true;
        ShowSignIn = false;
        // The finally block clears Busy and refreshes the row even if SignInAsync throws. The
        // exception still reaches the caller.
        try { await slack.SignInAsync(); }
        finally { Busy = false; Update(slack.State, true); }
    }

    [RelayCommand]
    private void SignOut()
    {
        var slack = source();
        if (slack is null) return;
        slack.SignOut();
        Update(slack.State, true);
    }
}

/// <summary>
/// Microsoft 365's setup row: a sign-in with a work or school account and two
/// switches, Teams status and the Outlook calendar.
/// </summary>
public sealed partial class MicrosoftRowViewModel : SourceRowViewModel
{
    private readonly Func<Microsoft365Source?> _source;
    private readonly AppController _controller;
    /// <summary>
    /// Set to true while Update copies the saved switches, so OnUsePresenceChanged and
    /// OnUseCalendarChanged skip saving.
    /// </summary>
    private bool _loading;

    public MicrosoftRowViewModel(Func<Microsoft365Source?> source, AppController controller)
        : base(SourceKind.Microsoft365, "Microsoft 365", "WorkAccount")
    {
        _source = source;
        _controller = controller;
        // Teams and Outlook sign-in is S4.
        GuideId = "S4";
    }

    [ObservableProperty] public partial bool Available { get; set; }
    [ObservableProperty] public partial bool SignedIn { get; set; }
    [ObservableProperty] public partial bool ShowSignIn { get; set; }
    [ObservableProperty] public partial string SignInLabel { get; set; } = SignInLabelDefault;
    [ObservableProperty] public partial bool UsePresence { get; set; }
    [ObservableProperty] public partial bool UseCalendar { get; set; } = false;
    [ObservableProperty] public partial string? CalendarNote { get; set; }
    [ObservableProperty] public partial bool ShowUseLinkInstead { get; set; }
    [ObservableProperty] public partial bool Busy { get; set; }

    private const string SignInLabelDefault = "Sign in";

    public override void Update(SourceState? state, bool enabled)
    {
        var provider = _source();
        var saved = _controller.Settings.Sources.Microsoft;

        Available = provider?.Configured ?? false;
        Help = Available
            ? "Your full Teams status (Available, Busy, Presenting, Do not disturb, Focusing) and, if you want, your Outlook calendar. Work or school accounts."
            : "Your full Teams status and Outlook calendar with your work account. Coming in an update; the Teams app and calendar links work now.";
        Problem = null;

        // Only the sign-in Problem counts here. A calendar problem alone leaves the row signed in.
        SignedIn = provider?.Account is not null && provider.Problem == MsProblem.None;
        ShowSignIn = Available && !SignedIn && !Busy;
        SignInLabel = provider?.Problem is MsProblem.NotGranted
            or MsProblem.NeedsAdminApproval or MsProblem.Error
            ? "Try again" : SignInLabelDefault;

        // Must be set before the two assignments below, because each assignment can fire a change
        // handler.
        _loading = true;
        UsePresence = saved.UsePresence;
        UseCalendar = saved.UseCalendar;
        _loading = false;

        if (!Available)
        {
            Badge = "Coming soon";
            BadgeKind = BadgeKind.Neutral;
        }
        else if (state is null)
        {
            Badge = "Not signed in";
            BadgeKind = BadgeKind.Neutral;
        }
        else
        {
            (Badge, BadgeKind) = state.Health switch
            {
                SourceHealth.Ok => ("Signed in as " + provider!.Account?.Name, BadgeKind.Ok),
                SourceHealth.NeedsSignIn => (state.Detail, BadgeKind.Problem),
                SourceHealth.Blocked => (state.Detail, BadgeKind.Problem),
                SourceHealth.Error => ("Error", BadgeKind.Problem),
                _ => (state.Detail, BadgeKind.Neutral),
            };
            if (state.Health == SourceHealth.Blocked)
                Problem = "Your organization doesn't let outside apps read Teams status. The Teams app row above still works without signing in.";
            else if (state.Detail == "Work or school account needed")
                Problem = "Personal Microsoft accounts can't share Teams status. Sign in with your work or school account.";
        }

        var calendarProblem = provider?.CalendarProblem ?? MsProblem.None;
        // The calendar link offer appears only when signed in and the calendar problem is
        // NeedsAdminApproval. Other calendar problems show no note.
        ShowUseLinkInstead = SignedIn && calendarProblem == MsProblem.NeedsAdminApproval;
        CalendarNote = ShowUseLinkInstead
            ? "Needs admin approval: your IT team has to approve calendar access. Teams status still works."
            : null;
    }

    [RelayCommand]
    private async Task SignIn()
    {
        var source = _source();
        if (source is null) return;
        Busy = true;
        ShowSignIn = false;
        // The row is refreshed from the source's State after sign-in returns.
        await source.SignInAsync();
        Busy = false;
        Update(source.State, true);
    }

    [RelayCommand]
    private async Task SignOut()
    {
        var source = _source();
        if (source is null) return;
        await source.SignOutAsync();
        // Signing out also clears the saved calendar switch, so a later sign-in starts with the
        // calendar off. UsePresence is kept.
        await _controller.UpdateSettingsAsync(s => s with
        {
            Sources = s.Sources with { Microsoft = s.Sources.Microsoft with { UseCalendar = false } }
        });
        Update(source.State, true);
    }

    /// <summary>
    /// Turning the calendar on first asks the source for calendar consent. Turning it off saves
    /// false without contacting the source. When the source is null, on is saved as it is.
    /// </summary>
    private async Task SetCalendarAsync(bool on)
    {
        var source = _source();
        if (on && source is not null)
        {
            Busy = true;
            var consentProblem = await source.AddCalendarConsentAsync();
            Busy = false;
            if (consentProblem != MsProblem.None)
            {
                // When consent fails, false is saved and Update runs again. Update reloads
                // UseCalendar under _loading, so the switch flips back off without calling this
                // method again.
                await _controller.UpdateSettingsAsync(s => s with
                {
                    Sources = s.Sources with { Microsoft = s.Sources.Microsoft with { UseCalendar = false } }
                });
                Update(source.State, true);
                return;
            }
        }
        await _controller.UpdateSettingsAsync(s => s with
        {
            Sources = s.Sources with { Microsoft = s.Sources.Microsoft with { UseCalendar = on } }
        });
    }

    /// <summary>
    /// Raised by the UseLinkInstead command, which the view offers when ShowUseLinkInstead is true.
    /// The subscriber decides what to do next.
    /// </summary>
    public event System.Action? UseLinkInsteadRequested;

    [RelayCommand]
    private void UseLinkInstead() => UseLinkInsteadRequested?.Invoke();

    // Guarded by _loading so values loaded in Update() aren't saved back.
    partial void OnUsePresenceChanged(bool value)
    {
        // The save is started but not awaited, so the handler returns before the settings are
        // written.
        if (!_loading)
            _controller.UpdateSettingsAsync(s => s with
            {
                Sources = s.Sources with { Microsoft = s.Sources.Microsoft with { UsePresence = value } }
            });
    }

    partial void OnUseCalendarChanged(bool value)
    {
        // The task is discarded. Consent and the save run on after the switch has already changed
        // in the UI.
        if (!_loading)
            _ = SetCalendarAsync(value);
    }
}
