/*
 * Binds the Agents row on the settings page to the agent section of the app settings. Update
 * copies that section into observable properties, and each change handler writes one field back
 * through the controller. The badge comes from the source state and the live count of working
 * sessions. The two CLI tool rows refresh from the same settings. Switching the source off can
 * first disconnect any tools that use hooks, then saves the enable flag with only the tools that
 * actually disconnected.
 */
namespace BrineZo.App.Views.Settings;

using BrineZo.App.Agents;
using BrineZo.App.Services;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

// The Agents source row: enable switch, nudge choices, and the two CLI rows. The
// agent section's settings live in AppSettings, so a switch change is a save.
public sealed partial class AgentsRowViewModel : SourceRowViewModel
{
    public const string HelpText =
        "Stars show how many sessions are working. A pulse on the light means one is waiting for you.";
    public const string NudgeHelp =
        "The light along the bottom pulses twice in the AI color when an agent needs you. "
        + "Repeat: every 30 seconds for up to 5 minutes. Not while Flash shows or the camera is on.";
    public const string StackLabel = "While another source is busier";
    public const string StackHelp =
        "Show: while an agent works, the light along the bottom turns the AI color, even with the accent light off; "
        + "the stars keep showing your busiest source. Not while Flash shows.";

    private readonly AppController _controller;
    private readonly Func<AgentSource?> _source;
    /// <summary>
    /// Takes a title and the current color and returns a chosen color or null. The default always
    /// returns null, so PickAiColor then saves nothing.
    /// </summary>
    private readonly Func<string, string, Task<string?>> _pickColor;
    /// <summary>
    /// True only while Update copies settings into properties, so the change handlers don't save
    /// those values straight back.
    /// </summary>
    private bool _loading;

    public static IReadOnlyList<string> NudgeChoices { get; } = ["Off", "Once", "Repeat"];
    public static IReadOnlyList<string> StackChoices { get;  } = ["Hide them", "Show agents on the light along the bottom"];

    public AgentsRowViewModel(AppController controller, Func<AgentSource?> source,
        Func<string, string, Task<string?>>? pickColor = null)
        : base(SourceKind.Agents, "AI coding agents", "Agents")
    {
        _controller = controller;
        _source = source;
        _pickColor = pickColor ?? ((_, _) => Task.FromResult<string?>(null));
        Claude = new AgentToolRowViewModel(AgentProtocol.ClaudeTool, "Claude Code", controller, source);
        Codex = new AgentToolRowViewModel(AgentProtocol.CodexTool, "Codex", controller, source);
        Help = HelpText;
        GuideId = "S14";
    }

    public AgentToolRowViewModel Claude { get; }
    public AgentToolRowViewModel Codex { get; }

    [ObservableProperty] private bool _waitingOnFinish;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(NudgeOn), nameof(AiColorOn))]
    private int _nudgeIndex = (int)AgentNudge.Repeat;
    public bool NudgeOn => NudgeIndex != (int)AgentNudge.Off;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(AiColorOn))]
    private int _stackIndex;
    // AI color on: the light shows the AI color at all (pulse or stack).
    public bool AiColorOn => NudgeOn || StackIndex == (int)AgentStack.Lip;

    [ObservableProperty] private string _aiColor = AgentsSection.DefaultColor;

    public string OtherTools => "Use bm-agent from your tool's hooks";

    public override void Update(SourceState? state, bool enabled)
    {
        var agents = _controller.Settings.Sources.Agents;
        Help = HelpText;
        Problem = null;
        _loading = true;
        WaitingOnFinish = agents.WaitingOnFinish;
        NudgeIndex = (int)agents.Nudge;
        StackIndex = (int)agents.Stack;
        AiColor = agents.Color;
        _loading = false;
        // A source not set up reads as Off even while the switch is on.
        if (!enabled || state is null || state.Health == SourceHealth.NotSetUp)
        {
            Badge = "Off";
            BadgeKind = BadgeKind.Neutral;
        }
        else
        {
            Badge = state.Detail;
            // Approve needs at least one working session. A null source gives null > 0, which is
            // false, so the badge stays Neutral.
            BadgeKind = _source()?.Summary.Working > 0 ? BadgeKind.Approve : BadgeKind.Neutral;
        }
        Claude.Update(agents, enabled);
        Codex.Update(agents, enabled);
    }

    [RelayCommand]
    private async Task PickAiColor()
    {
        // A null result, or a color equal to the current one, returns without saving.
        var picked = Validation.NormalizeColor(await _pickColor("AI color", AiColor));
        if (picked is null || picked == AiColor)
        {
            return;
        }
        // Set before the save so the row shows the new color while the update runs.
        AiColor = picked;
        await _controller.UpdateSettingsAsync(s =>
            s with { Sources = s.Sources with { Agents = s.Sources.Agents with { Color = picked } } });
    }

    // SetEnabled is async rather than fire-and-forget: a switch-OFF disconnect asks
    // first, then tears the CLIs' hooks out and awaits the disconnect before saving
    // the flag.
    internal async Task SetEnabledAsync(bool on, Func<Task<bool>> askDisconnect)
    {
        var agents = _controller.Settings.Sources.Agents;
        // A tool counts as connected when its mode is Hooks. The mode comes from the live source
        // when there is one, otherwise from the stored settings.
        var connected = AgentHooks.Tools.Where(t => (_source()?.Connection(agents, t)
            ?? AgentSettings.Mode(agents, t)) == AgentConnection.Hooks).ToList();
        var disconnected = new List<string>();
        try
        {
            // Short-circuiting means the user is asked only when switching off, at least one tool
            // is hooked, and a source exists.
            if (!on && connected.Count > 0 && _source() is { } source && await askDisconnect())
            {
                foreach (var tool in connected)
                {
                    // Each disconnect runs on the thread pool, one tool at a time, and only a
                    // result with Ok is recorded.
                    if ((await Task.Run(() => source.Disconnect(tool))).Ok)
                    {
                        disconnected.Add(tool);
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        // The save runs in every case, even after an exception ends the loop early. It marks only
        // the tools in disconnected and sets Enabled to on.
        await _controller.UpdateSettingsAsync(s => s with
        {
            Sources = s.Sources with
            {
                Agents = AgentSettings.Disconnected(s.Sources.Agents, disconnected) with { Enabled = on },
            },
        });
    }

    partial void OnWaitingOnFinishChanged(bool value)
    {
        if (!_loading)
        {
            // Fire-and-forget, so the handler returns before the setting is stored.
            _ = _controller.UpdateSettingsAsync(s =>
                s with { Sources = s.Sources with { Agents = s.Sources.Agents with { WaitingOnFinish = value } } });
        }
    }

    partial void OnNudgeIndexChanged(int value)
    {
        // Enum.IsDefined keeps an out-of-range index, such as -1, from being saved, although the
        // property still holds it.
        if (!_loading && Enum.IsDefined((AgentNudge)value))
        {
            _ = _controller.UpdateSettingsAsync(s =>
                s with { Sources = s.Sources with { Agents = s.Sources.Agents with { Nudge = (AgentNudge)value } } });
        }
    }

    partial void OnStackIndexChanged(int value)
    {
        // Same guard as the nudge handler, applied to AgentStack.
        if (!_loading && Enum.IsDefined((AgentStack)value))
        {
            _ = _controller.UpdateSettingsAsync(s =>
                s with { Sources = s.Sources with { Agents = s.Sources.Agents with { Stack = (AgentStack)value } } });
        }
    }
}
