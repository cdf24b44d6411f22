/*
 * Drives the settings row for signing in to Google Calendar. Update reads the source through the
 * delegate each time and hides the row unless the source is configured. The sign-in button shows
 * only when the row is visible, no account is signed in, and no sign-in is running. SignIn and
 * SignOut await the source and then call Update, so the row matches the resulting state.
 */
using System;
using System.Threading.Tasks;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Google;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

public sealed partial class GoogleRowViewModel(Func<GoogleCalendarSource> source)
    : SourceRowViewModel(SourceKind.Google, "Google Calendar", "Calendar")
{
    [ObservableProperty] public partial bool Visible { get; set; }

    [ObservableProperty] public partial bool SignedIn { get; set; }

    [ObservableProperty] public partial bool ShowSignIn { get; set; }

    [ObservableProperty] public partial string SignInLabel { get; set; } = "Sign in with Google";

    [ObservableProperty] public partial bool Busy { get; set; }

    public override void Update(SourceState? state, bool enabled)
    {
        GoogleCalendarSource? s = source();
        // A null source counts as not configured, so the row stays hidden.
        Visible = s?.Configured ?? false;
        Help = "Busy and out-of-office events light the meter, focus time shows Focus; free, declined and (by default) all-day events don't. Reads your main Google calendar every minute. BrineZo can only read events, never change them.";
        Problem = null;
        SignedIn = s?.SignedIn ?? false;
        // This depends on Busy, which is why SignIn clears Busy before calling Update.
        ShowSignIn = Visible && !SignedIn && !Busy;
        // "Try again" appears only when the last attempt left a sign-in problem or error and no account is
        // signed in.
        SignInLabel = state?.Health is SourceHealth.NeedsSignIn or SourceHealth.Error && !SignedIn
            ? "Try again" : "Sign in with Google";
        // A hidden row clears its badge and returns before any problem text is set.
        if (!Visible) { Badge = ""; BadgeKind = BadgeKind.Neutral; return; }
        // No state yet is shown as not signed in.
        if (state is null) { Badge = "Not signed in"; BadgeKind = BadgeKind.Neutral; return; }
        (Badge, BadgeKind) = state.Health switch
        {
            SourceHealth.Ok => (state.Detail, BadgeKind.Ok),
            SourceHealth.NeedsSignIn => (state.Detail, BadgeKind.Problem),
            SourceHealth.Error => ("Error", BadgeKind.Problem),
            _ => (state.Detail, BadgeKind.Neutral)
        };
        // Problem text is shown only for these two states; the Problem = null above clears it
        // otherwise.
        if (state.Health is SourceHealth.NeedsSignIn or SourceHealth.Error)
            Problem = state.Problem;
    }

    [RelayCommand]
    private async Task SignIn()
    {
        GoogleCalendarSource? s = source();
        if (s is null)
            return;

        Busy = true;
        // The button is hidden at once rather than waiting for an Update.
        ShowSignIn = false;
        try { await s.SignInAsync(); }
        finally
        {
            // This runs in finally, so Busy is cleared and the button comes back even if sign-in
            // throws.
            Busy = false;
            Update(s.State, true);
        }
    }

    [RelayCommand]
    private async Task SignOut()
    {
        GoogleCalendarSource? s = source();
        if (s is null)
            return;

        await s.SignOutAsync();
        Update(s.State, true);
    }
}
