using BrineZo.App.Assistants;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>One AI assistant whose settings can name BrineZo's server: what its settings say now,
/// and the buttons that set it up, replace another server, or take BrineZo out.</summary>
public sealed partial class AssistantRowViewModel(AssistantApp app,
    Func<AssistantRowViewModel, bool, Task> setUp, Func<AssistantRowViewModel, Task> remove) : ObservableObject
{
    public AssistantApp App { get; } = app;
    public string Name => App == AssistantApp.ClaudeDesktop ? "Claude Desktop" : "Claude Code";

    /// <summary>The last status read; null before the first read.</summary>
    public AssistantStatus? Current { get; private set; }

    [ObservableProperty] public partial string Status { get; set; } = "Checking…";
    [ObservableProperty] public partial string? Message { get; set; }
    [ObservableProperty] public partial bool MessageIsProblem { get; set; }
    [ObservableProperty] public partial bool CanSetUp { get; set; }
    [ObservableProperty] public partial bool CanReplace { get; set; }
    [ObservableProperty] public partial bool CanRemove { get; set; }

    /// <summary>Shows a status. While any assistant's action runs (busy), no button is live.</summary>
    public void Load(AssistantStatus? status, bool mcpAllowed, bool busy)
    {
        Current = status;
        var state = status?.State;
        Status = state switch
        {
            null => "Checking…",
            AssistantSetupState.NotInstalled => "Not found on this PC",
            AssistantSetupState.NotSetUp => "Not set up",
            AssistantSetupState.SetUp when !status!.PointsHere => "Set up for another copy of BrineZo",
            AssistantSetupState.SetUp => mcpAllowed ? "Set up" : "Set up · click Allow when BrineZo asks",
            AssistantSetupState.ExeMissing => "Set up, but BrineZo's server is gone",
            AssistantSetupState.OtherServer => "Has a brinezo server of its own",
            _ => "Can't read its settings",
        };
        var settable = state is AssistantSetupState.NotSetUp or AssistantSetupState.ExeMissing
            || (state == AssistantSetupState.SetUp && !status!.PointsHere)
            || (state == AssistantSetupState.Unreadable && status!.CliCanSetUp);
        CanSetUp = !busy && settable;
        CanReplace = !busy && state == AssistantSetupState.OtherServer;
        CanRemove = !busy && state is AssistantSetupState.SetUp or AssistantSetupState.ExeMissing;
    }

    /// <summary>The outcome of the last action, as a problem or as news.</summary>
    public void Say(string message, bool problem) => (Message, MessageIsProblem) = (message, problem);

    [RelayCommand]
    private Task SetUp() => setUp(this, false);

    [RelayCommand]
    private Task Replace() => setUp(this, true);

    [RelayCommand]
    private Task Remove() => remove(this);
}
