/*
 * A view model for one row in a settings list of connectors. It wraps a fixed RecipeInfo and a
 * nullable RecipeState, and turns them into status text and enabled flags for each button. The
 * owner passes in callbacks, and every command hands this row to one of them. The owner calls Load
 * whenever the state or busy flag changes, and SetAgentsRow to choose between a link and plain
 * note text for superseded entries.
 */
using System;
using System.Threading.Tasks;
using BrineZo.App.Plugins;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>One connector.</summary>
public sealed partial class RecipeRowViewModel : ObservableObject
{
    /// <summary>
    /// Shared by Install, Start, Stop and the sign-in toggle, which differ only in the RecipeAction
    /// they pass.
    /// </summary>
    private readonly Func<RecipeRowViewModel, RecipeAction, Task> _run;
    private readonly Func<RecipeRowViewModel, Task> _remove;
    private readonly Action<RecipeRowViewModel> _openSettings;
    /// <summary>
    /// True only while Load assigns StartsAtSignIn, so the change handler can tell a refresh from a
    /// user toggle.
    /// </summary>
    private bool _loading;

    internal RecipeRowViewModel(
        RecipeInfo info,
        Func<RecipeRowViewModel, RecipeAction, Task> run,
        Func<RecipeRowViewModel, Task> remove,
        Action<RecipeRowViewModel> openSettings)
    { Info = info; _run = run; _remove = remove; _openSettings = openSettings; }

    public RecipeInfo Info { get; }

    // === text ===

    public string Name => Info.Title;
    public string? Note => Info.Superseded ? "Now built in: AI coding agents" : null;

    /// <summary>Set by the tab: show the agents link instead of the note text.</summary>
    [ObservableProperty] private bool _showAgentsLink;
    [ObservableProperty] private bool _showNoteText;

    [ObservableProperty] private bool _idle = true;
    [ObservableProperty] private string _status = "";

    /// <summary>Opens the AI agents box.</summary>
    internal Action? OpenAgents { get; set; }

    internal void SetAgentsRow(bool available)
    {
        // For a superseded entry exactly one of these two flags is true, and for any other entry
        // both are false.
        ShowAgentsLink = Info.Superseded && available;
        ShowNoteText = Info.Superseded && !available;
    }

    [RelayCommand]
    private void AgentsLink() => OpenAgents?.Invoke();

    // === buttons ===

    [ObservableProperty] private bool _active;
    [ObservableProperty] private bool _canInstall;
    [ObservableProperty] private bool _canStart;
    [ObservableProperty] private bool _canStop;
    [ObservableProperty] private bool _canOpenSettings;
    [ObservableProperty] private bool _canRemove;
    [ObservableProperty] private bool _showStartAtSignIn;

    internal RecipeState? State { get; private set; }

    /// <summary>
    /// A null state leaves every Can flag false. Busy only clears Idle and does not change the
    /// button flags.
    /// </summary>
    internal void Load(RecipeState? state, bool busy)
    {
        State = state;
        var present = state is not null;
        Idle = !busy;
        var installed = state?.Installed == true;
        var running = state?.Running == true;

        Status = state is null ? "Needs the BrineZo tools" : StatusText(state);
        Active = running;
        // Superseded entries cannot be installed or started, but can still be stopped, configured
        // or removed.
        CanInstall = present && !installed && !running && !Info.Superseded;
        CanStart = present && installed && !running && !Info.Superseded;
        CanStop = present && running;
        CanOpenSettings = present && installed;
        // A running entry stays removable even when it is not reported as installed.
        CanRemove = (present && installed) || running;
        ShowStartAtSignIn = present && installed && !Info.Superseded;

        // Without this guard, the assignment below would reach OnStartsAtSignInChanged and send a
        // sign-in action back for a mere refresh.
        _loading = true;
        StartsAtSignIn = state?.StartsAtSignIn == true;
        _loading = false;
    }

    public static string StatusText(RecipeState state)
    {
        // When the entry is running and State is "waiting_for_allow" with StartsAtSignIn set and
        // SignInSkipped clear, the text is "Waiting for you to click Allow · starts at sign-in".
        // Unknown State values fall back to "Running", and State is ignored when the entry is not
        // running.
        var text = state.Running
            ? state.State switch
            {
                "starting" => "Starting",
                "waiting_for_app" => "Waiting for BrineZo",
                "waiting_for_allow" => "Waiting for you to click Allow",
                "switched_off" => "Running · switched off here",
                _ => "Running",
            }
            : state.Installed ? "Installed" : "Not installed";

        if (state.StartsAtSignIn)
            text += state.SignInSkipped ? " · sign-in start skipped after a Deny" : " · starts at sign-in";
        return text;
    }

    [RelayCommand] private Task Install() => _run(this, RecipeAction.Install);
    [RelayCommand] private Task Start() => _run(this, RecipeAction.Install);
    [RelayCommand] private Task Stop() => _run(this, RecipeAction.Stop);
    [RelayCommand] private void OpenSettings() => _openSettings(this);
    [RelayCommand] private Task Remove() => _remove(this);

    [ObservableProperty] private bool _startsAtSignIn;

    /// <summary>
    /// The generated setter calls this only when the value actually differs from the old one.
    /// </summary>
    partial void OnStartsAtSignInChanged(bool value)
    {
        // Only user toggles get here. True sends StartAtSignIn and false sends
        // DontStartAtSignIn.
        if (!_loading) _run(this, value ? RecipeAction.StartAtSignIn : RecipeAction.DontStartAtSignIn);
    }
}
