/*
 * Backs the About settings page: it shows the app version and update status, lets the user pick
 * the update channel and toggle start with Windows, and offers commands that open links, folders,
 * the setup wizard and the problem report. Update status goes from the optional updater's Changed
 * event to the UI thread, then into ShowUpdate, which sets the bound properties. Setting changes
 * are saved through the controller. Opened reloads stored values with _loading set, so the change
 * handlers do not save those values back.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

public sealed partial class AboutPageViewModel : PageViewModel
{
    private readonly AppController _controller;
    private readonly AppCommands _commands;
    private readonly IAutoStart _autoStart;
    private readonly Func<string, Task> _copy;
    private readonly Updater? _updater;
    private readonly Action? _restart;
    /// <summary>
    /// True while Opened copies stored values into bound properties; both generated change handlers
    /// check it and return without saving.
    /// </summary>
    private bool _loading;

    public AboutPageViewModel(
        AppController controller,
        AppCommands commands,
        IAutoStart autoStart,
        Func<string, Task> copyToClipboard,
        Updater? updater = null,
        Action? restartToUpdate = null)
    {
        _controller = controller;
        _commands = commands;
        _autoStart = autoStart;
        _copy = copyToClipboard;
        _updater = updater;
        _restart = restartToUpdate;

        if (updater is not null)
        {
            // Posting to the UI dispatcher keeps the property changes raised by ShowUpdate on the
            // UI thread.
            updater.Changed += state => Dispatcher.UIThread.Post(() => ShowUpdate(state));
        }

        // Sets the display before any event arrives; with no updater it shows a NotInstalled state
        // with no extra detail.
        ShowUpdate(updater?.State ?? new UpdateState(UpdateStatus.NotInstalled, null));
        // Loads the start-with-Windows and channel values at construction as well.
        Opened();
    }

    public override SettingsPage Page => SettingsPage.About;
    public override string Title => "About & updates";
    public override string Description => "Version, updates, help and licenses.";
    public string Version => Diagnostics.AppVersion;
    public bool ShowGuide => AppLinks.SetupGuide is not null;
    public bool ShowPrivacyPolicy => AppLinks.PrivacyPolicy is not null;
    public string WledSourceLabel => "WLED 16.0.1 source";
    [ObservableProperty] private string updateState = "";
    [ObservableProperty] private string updateActionText = "Check now";
    [ObservableProperty] private bool canCheckUpdates;
    [ObservableProperty] private bool updateReady;
    [ObservableProperty] private int channelIndex;
    [ObservableProperty] private bool startWithWindows;
    [ObservableProperty] private string copyLabel = "Copy diagnostics";

    public override void Opened()
    {
        _loading = true;
        StartWithWindows = _autoStart.IsEnabled;
        ChannelIndex = _controller.Settings.App.UpdateChannel == UpdateChannel.Beta ? 1 : 0;
        _loading = false;
    }

    private async Task ChangeChannelAsync(UpdateChannel channel)
    {
        // Saves the channel first, then runs a new check only if the updater's current state
        // allows one; with no updater, only the setting changes.
        await _controller.UpdateSettingsAsync(s => s with { App = s.App with { UpdateChannel = channel } });
        if (_updater?.State.CanCheck ?? false)
        {
            await _updater.CheckAsync();
        }
    }

    private void ShowUpdate(UpdateState state)
    {
        UpdateState = state.Text;
        UpdateActionText = state.ActionText;
        // The action button stays enabled while either a check or a restart is possible;
        // UpdateReady is true only in the restart case.
        CanCheckUpdates = state.CanCheck || state.CanRestart;
        UpdateReady = state.CanRestart;
    }

    [RelayCommand]
    private async Task UpdateAction()
    {
        if (_updater is null)
        {
            return;
        }

        // One button serves both steps: when an update is ready it calls the supplied restart
        // callback, otherwise it starts a check.
        if (_updater.State.CanRestart)
        {
            _restart?.Invoke();
        }
        else
        {
            await _updater.CheckAsync();
        }
    }

    partial void OnChannelIndexChanged(int value)
    {
        if (_loading)
        {
            return;
        }

        // Index 1 maps to Beta and any other value to Stable, matching the mapping in Opened.
        _ = ChangeChannelAsync(value == 1 ? UpdateChannel.Beta : UpdateChannel.Stable);
    }

    [RelayCommand]
    private void OpenSetup() => _commands.OpenWizard();

    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading)
        {
            return;
        }

        // Changes the autostart registration right away, then saves the setting without awaiting
        // the save.
        _autoStart.SetEnabled(value);
        _ = _controller.UpdateSettingsAsync(s => s with { App = s.App with { StartWithWindows = value } });
    }

    [RelayCommand]
    private async Task CopyDiagnostics()
    {
        // Builds the report from the controller snapshot and the log tail, then shows "Copied" for
        // two seconds before putting the label back.
        await _copy(Diagnostics.Build(_controller.Snapshot, AppLogging.Tail()));
        CopyLabel = "Copied";
        await Task.Delay(TimeSpan.FromSeconds(2));
        CopyLabel = "Copy diagnostics";
    }

    [RelayCommand]
    private void ReportProblem() => _commands.OpenReportProblem();

    [RelayCommand]
    private void OpenGuide()
    {
        if (AppLinks.SetupGuide is { } url)
        {
            AppLinks.Open(url);
        }
    }

    [RelayCommand]
    private void OpenPrivacyPolicy()
    {
        if (AppLinks.PrivacyPolicy is { } url)
        {
            AppLinks.Open(url);
        }
    }

    [RelayCommand]
    private void OpenLogs() => AppLinks.OpenFolder(AppLogging.Folder);

    [RelayCommand]
    private void OpenWledSource() => AppLinks.Open(AppLinks.WledSource);

    /// <summary>
    /// Raised by ShowNotices; a subscriber decides how to show the notices, and with no subscriber
    /// the command does nothing.
    /// </summary>
    public event Action? NoticesRequested;

    [RelayCommand]
    private void ShowNotices() => NoticesRequested?.Invoke();
}
