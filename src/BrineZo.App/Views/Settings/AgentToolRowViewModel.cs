/*
 * Drives one settings row that shows whether an agent tool is hooked up to the app and lets the
 * user connect or disconnect it. Update reads the current source, the chosen connection mode and
 * the hook status, then rebuilds every displayed property. Connect and Disconnect run the source's
 * file edit on a background task, record any problem text, save the new mode through the
 * controller, and call Refresh, which passes the saved settings back into Update. The last problem
 * is held in a private field, so later Update calls keep showing it.
 */
using System;
using System.Threading.Tasks;
using BrineZo.App.Agents;
using BrineZo.App.Services;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

// One agent-tool row on the Agents page (S14b Claude, S14c Codex).
public sealed partial class AgentToolRowViewModel : ObservableObject
{
    private readonly AppController _controller;
    /// <summary>
    /// Called on every Update and command, so the row always uses whichever source is current and
    /// copes with there being none.
    /// </summary>
    private readonly Func<AgentSource?> _source;
    /// <summary>
    /// Problem text from the latest Connect or Disconnect. Update copies it back into Problem each
    /// time, so it lasts until a command replaces it.
    /// </summary>
    private string _problem;

    public AgentToolRowViewModel(string tool, string name, AppController controller, Func<AgentSource?> source)
    {
        Tool = tool;
        Name = name;
        _controller = controller;
        _source = source;
        GuideId = BaseGuideId;
    }

    public string Tool { get; }

    public string Name { get; }

    public string Help => Tool == AgentProtocol.CodexTool
        ? "Connect adds BrineZo's hooks to Codex's hooks.json. Approve them once in Codex's /hooks."
        : "Connect adds BrineZo's hooks to Claude Code, so the meter knows when a session works or waits for you. Without it, only working sessions show.";

    /// <summary>
    /// Update resets GuideId to this on every call, and only the unapproved-Codex case replaces it.
    /// </summary>
    private string BaseGuideId => Tool == AgentProtocol.CodexTool ? "S14c" : "S14b";

    [ObservableProperty]
    public partial string GuideId { get; set; }

    public string ByHandGuideId => BaseGuideId + ".byHand";

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    [ObservableProperty]
    public partial BadgeKind StatusKind { get; set; }

    /// <summary>
    /// StatusOk, StatusActive and StatusProblem are computed from StatusKind, so their change
    /// notices must be raised here.
    /// </summary>
    partial void OnStatusKindChanged(BadgeKind value)
    {
        OnPropertyChanged(nameof(StatusOk));
        OnPropertyChanged(nameof(StatusActive));
        OnPropertyChanged(nameof(StatusProblem));
    }

    [ObservableProperty]
    public partial string Problem { get; set; }

    [ObservableProperty]
    public partial bool CanConnect { get; set; }

    [ObservableProperty]
    public partial bool CanDisconnect { get; set; }

    [ObservableProperty]
    public partial bool ShowByHand { get; set; }

    [ObservableProperty]
    public partial bool Busy { get; set; }

    public bool StatusOk => StatusKind == BadgeKind.Ok;

    public bool StatusActive => StatusKind == BadgeKind.Active;

    public bool StatusProblem => StatusKind == BadgeKind.Problem;

    private string Settings => Tool == AgentProtocol.CodexTool ? "Codex's hooks.json" : "Claude Code's settings";

    public void Update(AgentsSection agents, bool enabled)
    {
        var source = _source();
        // The source's own answer wins. With no source, the mode comes from the saved settings
        // alone.
        var mode = source?.Connection(agents, Tool) ?? AgentSettings.Mode(agents, Tool);
        var status = source?.HookStatus(Tool) ?? HookStatus.NotInstalled;
        // The suffix appears only when enabled and the summary has an entry for this tool with a
        // working or waiting session. For example, 2 working and 0 waiting gives " · 2 working".
        var counts = enabled && source?.Summary.ByTool.TryGetValue(Tool, out var t) == true && (t.Working > 0 || t.Waiting > 0)
            ? " · " + Counts(t)
            : "";
        var dev = source?.InstalledCopy == false ? " · this development build" : "";

        // Every output is reset before branching, so nothing from an earlier state carries into
        // the new one.
        Problem = _problem;
        ShowByHand = NeedsByHand(_problem);
        GuideId = BaseGuideId;
        CanConnect = false;
        CanDisconnect = false;

        if (source is null)
        {
            Status = "Not available";
            StatusKind = BadgeKind.Neutral;
            return;
        }

        if (mode == AgentConnection.Hooks)
        {
            CanDisconnect = true;
            switch (status)
            {
                case HookStatus.Connected:
                    // The Codex hooks are written but no event has come from Codex yet. The user
                    // still has to approve them, so the row shows Active with the approve guide.
                    if (Tool == AgentProtocol.CodexTool && !source.HasHeardFrom(Tool))
                    {
                        Status = "Open Codex and approve BrineZo in /hooks";
                        StatusKind = BadgeKind.Active;
                        GuideId = "S14c.approve";
                    }
                    else
                    {
                        Status = "Connected (hooks)" + counts + dev;
                        StatusKind = BadgeKind.Ok;
                    }
                    break;
                case HookStatus.Unreadable:
                    Status = "Can't read its settings";
                    StatusKind = BadgeKind.Problem;
                    // Keeps a more specific problem a command already stored, and fills one in
                    // only when there is none.
                    Problem ??= "Couldn't read " + Settings + "; here's how to do it by hand.";
                    ShowByHand = true;
                    break;
                case HookStatus.NotInstalled:
                    Status = "Not found on this PC";
                    StatusKind = BadgeKind.Neutral;
                    break;
                // Any other hook status is shown as missing or outdated hooks and enables Connect
                // again.
                default:
                    Status = "Hooks missing or out of date · Connect again";
                    StatusKind = BadgeKind.Problem;
                    CanConnect = true;
                    break;
            }
            return;
        }

        if (status == HookStatus.NotInstalled)
        {
            Status = "Not found on this PC";
            StatusKind = BadgeKind.Neutral;
            return;
        }

        CanConnect = true;
        // Claude without hooks is still followed through its session files. It shows Active when
        // sessions are counted and Ok otherwise, while Codex just shows Not connected.
        if (Tool == AgentProtocol.ClaudeTool)
        {
            Status = "Watching session files · Connect for exact status" + counts;
            StatusKind = counts.Length > 0 ? BadgeKind.Active : BadgeKind.Ok;
        }
        else
        {
            Status = "Not connected";
            StatusKind = BadgeKind.Neutral;
        }
    }

    /// <summary>
    /// With 1 working and 3 waiting this gives "1 working, 3 waiting". With 0 working it gives only
    /// the waiting count, which Update reaches only when waiting is above zero.
    /// </summary>
    private static string Counts(AgentCount c) =>
        c.Working > 0
            ? c.Waiting > 0 ? $"{c.Working} working, {c.Waiting} waiting" : $"{c.Working} working"
            : $"{c.Waiting} waiting";

    [RelayCommand]
    private async Task Connect()
    {
        var source = _source();
        // A click while another command is running is ignored.
        if (source is null || Busy)
        {
            return;
        }
        if (!source.HelperExists)
        {
            SetProblem("bm-agent.exe is missing next to BrineZo. Reinstall BrineZo, or connect by hand.");
            return;
        }

        Busy = true;
        try
        {
            // Runs the file edit off the UI thread.
            var result = await Task.Run(() => source.Connect(Tool));
            if (result.Ok)
            {
                SetProblem(null);
                // The saved mode changes only after the edit succeeded, so a failed edit leaves
                // the settings as they were.
                await _controller.UpdateSettingsAsync(s => s with { Sources = s.Sources with { Agents = AgentSettings.WithMode(s.Sources.Agents, Tool, AgentConnection.Hooks) } });
            }
            else
            {
                SetProblem(result.Problem == HookProblem.UnsafePath
                    ? Name + " can't safely run BrineZo from this folder (its name has %, &, $ or a similar character). Here's how to do it by hand."
                    : Message(result.Edit));
            }
        }
        catch
        {
            // Any exception becomes the generic write-failure message.
            SetProblem(Message(EditResult.Failed));
        }
        finally
        {
            Busy = false;
            // Runs after success and failure alike, so the row shows the new file state together
            // with the stored problem.
            Refresh();
        }
    }

    [RelayCommand]
    private async Task Disconnect()
    {
        var source = _source();
        if (source is null || Busy)
        {
            return;
        }
        Busy = true;
        try
        {
            var result = await Task.Run(() => source.Disconnect(Tool));
            if (result.Ok)
            {
                // When other hooks were moved, the note becomes the problem text, but NeedsByHand
                // excludes it, so no by-hand guide opens.
                SetProblem(result.MovedOthers ? MovedNote : null);
                await _controller.UpdateSettingsAsync(s => s with { Sources = s.Sources with { Agents = AgentSettings.Disconnected(s.Sources.Agents, [Tool]) } });
            }
            else
            {
                SetProblem(Message(result.Edit));
            }
        }
        catch
        {
            SetProblem(Message(EditResult.Failed));
        }
        finally
        {
            Busy = false;
            Refresh();
        }
    }

    public string MovedNote => "Disconnected. " + Name + " may ask you to approve your other hooks again in /hooks.";

    private string Message(EditResult result) => result switch
    {
        EditResult.OnlineOnly => Settings + " file is stored online only. Open it once so it's on this PC, then Connect again, or here's how to do it by hand.",
        EditResult.Linked => Settings + " file is a link to another file, so BrineZo leaves it alone; here's how to do it by hand.",
        EditResult.Missing => Name + " isn't installed for this Windows user (no settings folder found).",
        EditResult.Conflict => Name + " was saving its settings at the same moment. Try again.",
        EditResult.Failed => "Couldn't write " + Settings + " (locked or read-only). Try again, or here's how to do it by hand.",
        _ => "Couldn't edit " + Settings + "; here's how to do it by hand.",
    };

    private void SetProblem(string problem)
    {
        _problem = problem;
        Problem = problem;
        ShowByHand = NeedsByHand(problem);
    }

    /// <summary>
    /// The by-hand guide shows unless there is no problem, the message ends in "Try again.", or it
    /// is the moved note. For example, the Conflict message hides the guide, while the OnlineOnly
    /// message shows it.
    /// </summary>
    private bool NeedsByHand(string problem) => problem is not null && !problem.EndsWith("Try again.", StringComparison.Ordinal) && problem != MovedNote;

    /// <summary>
    /// Reads the controller's current settings, so right after UpdateSettingsAsync it sees the
    /// newly saved mode.
    /// </summary>
    private void Refresh() => Update(_controller.Settings.Sources.Agents, _controller.Settings.Sources.Agents.Enabled);
}
