/*
 * Binds the manual-hold settings page. Update copies the snapshot's hold mode into three flags,
 * one per mode, and fills the minutes value and four help strings from the snapshot's settings and
 * level labels. User edits flow back through the generated change hooks, each of which sends a new
 * settings record to the controller without awaiting it. A loading flag raised during Update keeps
 * the page's own writes from being sent back as edits.
 */
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// Manual-hold modes: until next change, for N minutes, until cleared.
/// </summary>
public sealed partial class HoldPageViewModel : PageViewModel
{
    private readonly AppController _controller;
    private bool _loading;

    public override SettingsPage Page => SettingsPage.Hold;
    public override string Title => "Manual hold";
    public override string Description =>
        "How long a level you pick by hand, or tap on the meter, stays before the sources take over again.";

    [ObservableProperty]
    public partial bool UntilNextChange { get; set; }

    [ObservableProperty]
    public partial bool ForDuration { get; set; }

    [ObservableProperty]
    public partial bool UntilCleared { get; set; }

    [ObservableProperty]
    public partial decimal? Minutes { get; set; }

    [ObservableProperty]
    public partial string ResumeHelp { get; set; } = "";

    [ObservableProperty]
    public partial string TapHelp { get; set; } = "";

    [ObservableProperty]
    public partial string HoldHelp { get; set; } = "";

    [ObservableProperty]
    public partial string DoubleTapHelp { get; set; } = "";

    public HoldPageViewModel(AppController controller)
    {
        _controller = controller;
        // Fills the page from the controller's current snapshot so it shows the stored settings as
        // soon as it is built.
        Update(controller.Snapshot);
    }

    public override void Update(AppSnapshot snapshot)
    {
        // While true, SetMode and OnMinutesChanged return early, so assigning properties below
        // never triggers a settings write.
        _loading = true;
        HoldSection hold = snapshot.Settings.Hold;
        UntilNextChange = hold.Mode == HoldMode.UntilNextChange;
        ForDuration = hold.Mode == HoldMode.ForDuration;
        UntilCleared = hold.Mode == HoldMode.UntilCleared;
        Minutes = hold.DurationMinutes;

        LevelLabels labels = snapshot.Labels;
        ResumeHelp =
            $"Stays until you choose Resume in the tray, or hold the touch pad for {Words.Name(Status.Free, labels)}.";
        TapHelp = Words.TapCycle(labels);
        HoldHelp = $"{Words.Name(Status.Free, labels)}. Rest a finger about half a second.";
        DoubleTapHelp = $"{Words.Name(Status.Camera, labels)}: all six stars flash " +
                        $"{Words.ManualFlashLasts(snapshot.Settings.Hold.FlashSeconds)}.";
        _loading = false;
    }

    partial void OnUntilNextChangeChanged(bool value)
    {
        // A flag turning false is ignored, so only the newly selected mode is written.
        if (value) SetMode(HoldMode.UntilNextChange);
    }

    partial void OnForDurationChanged(bool value)
    {
        if (value) SetMode(HoldMode.ForDuration);
    }

    partial void OnUntilClearedChanged(bool value)
    {
        if (value) SetMode(HoldMode.UntilCleared);
    }

    partial void OnMinutesChanged(decimal? value)
    {
        if (_loading || value is null)
            return;
        // The cast truncates toward zero, so 12.7 becomes 12. A null value or a count that
        // Validation rejects sends nothing, and the stored minutes stay unchanged.
        var minutes = (int)value.Value;
        if (Validation.HoldMinutesError(minutes) is not null)
            return;
        // The returned task is discarded, so this method does not wait for the save. The nested
        // with-expressions replace only DurationMinutes.
        _ = _controller.UpdateSettingsAsync(s =>
            s with { Hold = s.Hold with { DurationMinutes = minutes } });
    }

    private void SetMode(HoldMode mode)
    {
        if (_loading)
            return;
        _ = _controller.UpdateSettingsAsync(s => s with { Hold = s.Hold with { Mode = mode } });
    }
}
