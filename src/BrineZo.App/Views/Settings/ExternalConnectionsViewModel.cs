using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using BrineZo.App.Assistants;
using BrineZo.App.Plugins;
using BrineZo.App.Services;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrineZo.App.Views.Settings;

/// <summary>
/// "External connections": whether approved local programs may connect, the
/// list with per-program revocation, and a removable category for programs added
/// outside BrineZo.
/// </summary>
public sealed partial class ExternalConnectionsViewModel : ObservableObject
{
    private readonly AppController _controller;
    private readonly Func<Window?> _owner;
    private bool _loading;

    public ExternalConnectionsViewModel(AppController controller, Func<Window?>? owner = null,
        RecipeTools? recipeTools = null, AssistantSetup? assistants = null)
    {
        _controller = controller;
        // Without an owner, dialogs get a null parent window.
        _owner = owner ?? (() => null);
        _recipeTools = recipeTools ?? RecipeTools.None;
        _assistants = assistants ?? AssistantSetup.None;
        AssistantRows.Add(new AssistantRowViewModel(AssistantApp.ClaudeDesktop,
            SetUpAssistantAsync, RemoveAssistantAsync));
        AssistantRows.Add(new AssistantRowViewModel(AssistantApp.ClaudeCode,
            SetUpAssistantAsync, RemoveAssistantAsync));
        Assistants = new PluginCategoryViewModel(PluginCategory.Assistants,
            "Let Claude Desktop, Claude Code and other assistants set your meter.",
            "No assistant allowed yet.");
        Recipes = new PluginCategoryViewModel(PluginCategory.Recipes,
            "Ready-made helpers from the BrineZo tools: a focus timer, your stream's live " +
            "status, a game's state, the brinezo command.", null);
        Programs = new PluginCategoryViewModel(PluginCategory.Programs,
            "Anything else you allowed: your own scripts and plugins.", "None allowed yet.");
        // All three categories share one handler, which writes the matching flag.
        foreach (var category in Categories)
            category.EnabledChanged = SetCategoryEnabled;
        foreach (var info in RecipeTools.Bundled)
            RecipeRows.Add(new RecipeRowViewModel(info, RunRecipeAsync, RemoveRecipeAsync,
                OpenRecipeSettings)
            { OpenAgents = () => AgentsRowRequested?.Invoke() });
        // No list has been read yet, so every recipe row starts as "Checking…".
        LoadRecipes();
        // This runs after the rows exist, because the setter pushes the value into every current
        // row.
        AgentsRowAvailable = false;
    }

    public string Help =>
        "Lets programs on this PC that you approve, like a heart-rate or game telemetry " +
        "plugin, set levels through BrineZo. Off: nothing can connect.";

    [ObservableProperty]
    public partial bool Enabled { get; set; }

    [ObservableProperty]
    public partial string? Problem { get; set; }

    [ObservableProperty]
    public partial bool HasPlugins { get; set; }

    [ObservableProperty]
    public partial string ListHelp { get; set; } = "";

    public ObservableCollection<PluginRowViewModel> Plugins { get; } = [];

    /// <summary>"Let your assistants drive your meter." The rows' buttons are live only
    /// while <see cref="AssistantsBusy"/> is off.</summary>
    public PluginCategoryViewModel Assistants { get; }

    /// <summary>One assistant at a time: while a set-up runs, every assistant's button
    /// waits, because they all rewrite settings files.</summary>
    [ObservableProperty]
    public partial bool AssistantsBusy { get; set; }

    /// <summary>
    /// This is read from the controller's current settings, not the snapshot passed to Update. It
    /// checks whether the MCP entry is both approved and enabled.
    /// </summary>
    private bool McpAllowed => _controller.Settings.Plugins.Approved
        .Any(p => p.Id == PluginCategories.McpId && p.Enabled);

    public PluginCategoryViewModel Recipes { get; }

    public PluginCategoryViewModel Programs { get; }

    public IReadOnlyList<PluginCategoryViewModel> Categories => [Assistants, Recipes, Programs];

    public ObservableCollection<RecipeRowViewModel> RecipeRows { get; } = [];

    public ObservableCollection<AssistantRowViewModel> AssistantRows { get; } = [];

    private readonly RecipeTools _recipeTools;
    private readonly AssistantSetup _assistants;

    /// <summary>The BrineZo tools are missing or too old for the recipe buttons.</summary>
    [ObservableProperty]
    public partial bool RecipesNeedTools { get; set; }

    /// <summary>Text under the recipe rows: a problem you can act on, or a fresh status.</summary>
    [ObservableProperty]
    public partial string? RecipesMessage { get; set; }

    [ObservableProperty]
    public partial bool RecipesMessageIsProblem { get; set; }

    /// <summary>One recipe at a time: while a command runs, its rows' buttons wait.</summary>
    [ObservableProperty]
    public partial bool RecipesBusy { get; set; }

    /// <summary>
    /// The Agents row of the table on the connections page. Agents are set up
    /// from their own page; the table shows whether the teacher is ready.
    /// </summary>
    public bool AgentsRowAvailable
    {
        get => _agentsRow;
        set
        {
            // Rows added later don't get this value; only the rows present at the time are
            // updated.
            _agentsRow = value;
            foreach (var row in RecipeRows)
                row.SetAgentsRow(value);
        }
    }

    private bool _agentsRow;

    /// <summary>The Agents row's buttons went here (the window switches to its page).</summary>
    public event Action? AgentsRowRequested;

    /// <summary>Push the latest snapshot into the rows.</summary>
    public void Update(AppSnapshot snapshot)
    {
        var plugins = snapshot.Settings.Plugins;

        // Setting Enabled from the snapshot would otherwise run OnEnabledChanged and write the
        // same value back to settings. The flag stays set only for this one assignment.
        _loading = true;
        Enabled = plugins.Enabled;
        _loading = false;

        // A problem from the plugin API is shown only while connections are on.
        Problem = plugins.Enabled ? snapshot.PluginApiOrOff.Problem : null;
        ListHelp = plugins.Approved.Count == 0
            ? "No programs allowed yet. When one asks to connect, BrineZo asks you first."
            : "Each program's signals are on the Levels page, where you can change the level " +
              "they show.";

        // Reconcile rather than reset: clearing and re-adding the rows would re-animate
        // every row on each 5-second refresh.
        var ids = plugins.Approved.Select(p => p.Id).ToList();
        // The rows are rebuilt only when the id order or a name differs. When the ids match, both
        // lists have the same length, so Zip pairs every row with its entry.
        if (!Plugins.Select(p => p.Id).SequenceEqual(ids)
            || Plugins.Zip(plugins.Approved).Any(x => x.First.Name != x.Second.Name))
        {
            Plugins.Clear();
            foreach (var entry in plugins.Approved)
            {
                Plugins.Add(new PluginRowViewModel(entry.Id, entry.Name, Summary(entry), RevokeAsync)
                {
                    EnabledChanged = SetPluginEnabled
                });
            }
        }
        // The enabled state is refreshed on every snapshot, even when the rows were kept, so
        // toggles made elsewhere still show.
        foreach (var (row, entry) in Plugins.Zip(plugins.Approved))
            row.Load(entry.Enabled);
        HasPlugins = Plugins.Count > 0;

        foreach (var category in Categories)
            category.Load(PluginCategories.IsOn(plugins, category.Category),
                Plugins.Where(p => p.Category == category.Category).ToList());

        // Keeping the Recipes status pane current (verify before display).
        // It changes only when a recipe's approval or its category does; direct edits
        // elsewhere (Discord controls) refresh when the page opens.
        var approvals = string.Join(";", plugins.Approved
                .Where(p => PluginCategories.Of(p.Id) == PluginCategory.Recipes)
                .Select(p => $"{p.Id}:{p.Enabled}"))
            + ";" + PluginCategories.IsOn(plugins, PluginCategory.Recipes);
        // On the first snapshot _recipeApprovals is null, so nothing counts as changed yet. A
        // recipe approval or the Recipes category switch only triggers a refresh on later
        // snapshots.
        var approvalsChanged = _recipeApprovals is not null && approvals != _recipeApprovals;
        _recipeApprovals = approvals;
        var visible = RowsVisible;
        // Becoming visible starts a full refresh of recipes and assistants. While already visible,
        // only an approval change forces a recipe refresh. That refresh is assigned directly,
        // without waiting for one in flight; the generation counter in RefreshRecipesAsync drops
        // the older answer.
        if (visible && !_wasVisible)
        {
            StartRefresh();
            StartAssistantRefresh();
        }
        else if (visible && approvalsChanged)
            _refresh = RefreshRecipesAsync();

        LoadAssistants();

        SetPolling(visible);
        _wasVisible = visible;
    }

    /// <summary>The connections page is showing (called from the window).</summary>
    public void Opened()
    {
        _shown = true;
        // When connections are off, nothing is read, but SetPolling below still runs so the timer
        // is stopped.
        if (Enabled)
        {
            StartRefresh();
            StartAssistantRefresh();
        }

        SetPolling(RowsVisible);
        _wasVisible = RowsVisible;
    }

    /// <summary>The connections page is not showing any more.</summary>
    public void Left()
    {
        _shown = false;
        // Clearing _wasVisible makes the next Update after re-opening treat the rows as newly
        // visible and refresh them.
        _wasVisible = false;
        SetPolling(false);
    }

    /// <summary>Re-read the rows' state (and the assistant status files) every few
    /// seconds while they are showing: a recipe that writes its status less often than
    /// the 4 s heartbeat is still stale within one pass, and so is a Claude Desktop
    /// window opened after the page.</summary>
    internal void PollTick()
    {
        // A poll is skipped while an action runs, because the action refreshes on its own once it
        // finishes.
        if (RowsVisible && !RecipesBusy)
            StartRefresh();
        if (RowsVisible && !AssistantsBusy)
            StartAssistantRefresh();
    }

    /// <summary>How often the visible rows re-read their state.</summary>
    public static TimeSpan PollInterval { get; } = TimeSpan.FromSeconds(5);

    /// <summary>Whether the poll timer is on (read by the window's tests).</summary>
    internal bool Polling => _poll?.IsEnabled ?? false;
    private DispatcherTimer? _poll;
    private bool _shown;
    private bool _wasVisible;
    private string? _recipeApprovals;

    /// <summary>
    /// One refresh at a time, and only the newest run's answer is shown: rapid toggles
    /// would otherwise let an older, slower refresh overwrite the current buttons.
    /// </summary>
    private Task? _refresh;
    private int _refreshes;

    /// <summary>
    /// Rows count as visible only while the page is shown and connections are on. Turning
    /// connections off stops polling on the next Update.
    /// </summary>
    private bool RowsVisible => _shown && Enabled;

    /// <summary>
    /// One refresh at a time for the assistant status; only the newest answer is shown
    /// (opening the page fires the refresh while the 5-second poll may be mid-read).
    /// </summary>
    private Task? _assistantRefresh;
    private int _assistantRefreshes;

    private void StartAssistantRefresh()
    {
        // A read still running is left alone rather than started twice. Poll ticks and Opened can
        // overlap.
        if (_assistantRefresh is { IsCompleted: false })
            return;
        _assistantRefresh = RefreshAssistantsAsync();
    }

    public async Task RefreshAssistantsAsync()
    {
        // This is a generation counter. Each run takes a number, and a run that is no longer the
        // newest when its read finishes returns without touching the rows. For example, a poll
        // read started as run 3 is dropped if run 4 began meanwhile.
        var mine = Interlocked.Increment(ref _assistantRefreshes);
        // Status files are read off the UI thread. The result keeps the order of AssistantRows, so
        // Zip below pairs each status with its own row.
        var states = await Task.Run(() => AssistantRows.Select(r => _assistants.Status(r.App)).ToList());
        if (mine != Volatile.Read(ref _assistantRefreshes))
            return;
        foreach (var (row, status) in AssistantRows.Zip(states))
            row.Load(status, McpAllowed, AssistantsBusy);
    }

    private void LoadAssistants()
    {
        // Re-evaluate against the snapshot: the busy flag, and the MCP entry's
        // enable toggle from the Levels page (the row's question is whether the
        // plugin is allowed, re-asked at the service).
        foreach (var row in AssistantRows)
            row.Load(row.Current, McpAllowed, AssistantsBusy);
    }

    private async Task SetUpAssistantAsync(AssistantRowViewModel row, bool replace)
    {
        if (AssistantsBusy)
            return;
        // Confirmation is asked only when replacing another server. A plain set-up runs straight
        // away.
        if (replace && !await ConfirmDialog.AskAsync(_owner(), $"Replace {row.Name}'s brinezo server?",
                $"{row.Name} runs {row.Current?.OtherCommand ?? "another program"} as its brinezo " +
                "server now. BrineZo puts the one built into the app (bm-mcp.exe) in its place and " +
                "keeps yours aside: Remove puts yours back.",
                confirmText: "Replace"))
            return;
        // A click that arrives while another assistant action runs returns at the check above,
        // without a dialog.
        await RunAssistantActionAsync(row,
            () => _assistants.SetUpAsync(row.App, replace), setUp: true);
    }

    private async Task RemoveAssistantAsync(AssistantRowViewModel row)
    {
        if (AssistantsBusy)
            return;
        // Removal always asks first, because it edits the assistant's own settings file.
        if (!await ConfirmDialog.AskAsync(_owner(), $"Remove BrineZo from {row.Name}?",
                $"Takes BrineZo's brinezo entry out of {row.Name}'s settings (or puts back the " +
                "one Replace set aside); nothing else there changes. Its Allow stays under AI " +
                "assistants until you revoke it.",
                confirmText: "Remove"))
            return;
        await RunAssistantActionAsync(row, () => _assistants.RemoveAsync(row.App), setUp: false);
    }

    private async Task RunAssistantActionAsync(AssistantRowViewModel row,
        Func<Task<AssistantResult>> action, bool setUp)
    {
        AssistantsBusy = true;
        LoadAssistants();
        row.Say(setUp ? $"Setting up {row.Name}…" : $"Removing BrineZo from {row.Name}…", false);
        AssistantResult result;
        try
        {
            result = await Task.Run(action);
        }
        finally
        {
            // Busy is cleared even if the action throws. In that case the exception propagates,
            // and no message or refresh follows.
            AssistantsBusy = false;
        }
        var (message, problem) = AssistantMessage(row, result, setUp);
        row.Say(message, problem);
        // The button state re-reads the status file, which the app may have just
        // rewritten; show that too.
        Interlocked.Increment(ref _assistantRefreshes);
        _assistantRefresh = RefreshAssistantsAsync();
        // The task is stored so StartAssistantRefresh skips polling while this post-action read
        // runs.
        await _assistantRefresh;
    }

    internal static (string Message, bool Problem) AssistantMessage(AssistantRowViewModel row,
        AssistantResult result, bool setUp)
    {
        var name = row.Name;
        var restartCue = row.App == AssistantApp.ClaudeDesktop
            ? "Start Claude Desktop, then ask it what your meter shows"
            : "Start a new Claude Code session, then ask it what your meter shows";
        return result switch
        {
            AssistantResult.Done when setUp =>
                ($"{name} is set up. {restartCue}; the first time, click Allow when BrineZo asks.", false),
            AssistantResult.Done => ($"Removed BrineZo from {name}. Restart {name} to drop its tools.", false),
            AssistantResult.Restored =>
                ($"Removed BrineZo from {name} and put back your earlier brinezo server. Restart {name} to use it.", false),
            AssistantResult.AlreadyDone when setUp => ($"{name} is already set up.", false),
            AssistantResult.AlreadyDone => ($"{name} had no BrineZo entry to remove.", false),
            AssistantResult.DesktopRunning =>
                ("Quit Claude Desktop first: right-click its icon next to the clock and choose Quit, then try again.", true),
            AssistantResult.NotInstalled => ($"{name} isn't on this PC (or hasn't been started yet).", true),
            AssistantResult.OtherServer =>
                ($"{name} already has a brinezo server of its own. Replace swaps it for the one built into BrineZo.", true),
            AssistantResult.Unreadable =>
                ($"Couldn't edit {name}'s settings safely, so nothing changed. Set up by hand shows how.", true),
            AssistantResult.Conflict => ($"{name} changed its settings at the same moment, so nothing changed. Try again.", true),
            _ => (setUp
                    ? $"Couldn't set up {name}; your settings are as they were. Try again, or the guide shows how to do it by hand."
                    : $"Couldn't change {name}'s settings. Try again; the guide shows how to do it by hand.", true),
        };
    }

    private void SetPolling(bool on)
    {
        if (on)
        {
            // The timer is created once and reused. Starting it again while it runs has no further
            // effect.
            if (_poll is null)
            {
                _poll = new DispatcherTimer { Interval = PollInterval };
                _poll.Tick += (_, _) => PollTick();
            }
            _poll.Start();
        }
        else
        {
            _poll?.Stop();
        }
    }
    private void StartRefresh()
    {
        // Same rule as the assistant refresh: at most one poll-driven recipe read at a time.
        if (_refresh is { IsCompleted: false })
            return;
        _refresh = RefreshRecipesAsync();
    }

    public async Task RefreshRecipesAsync()
    {
        var mine = Interlocked.Increment(ref _refreshes);
        var list = await _recipeTools.ListAsync();
        if (mine != Volatile.Read(ref _refreshes))
            return;
        _recipes = list;
        // Only list-read problems set _listProblem. A later good read clears just that message, so
        // the outcome of an action run in between is not erased.
        if (list.Status is RecipeToolsStatus.NeedsUpdate or RecipeToolsStatus.Failed)
        {
            if (list.Status != RecipeToolsStatus.NeedsUpdate)
            {
                RecipesMessage = "Couldn't read the recipes from the BrineZo tools. Try again in a moment.";
                RecipesMessageIsProblem = true;
            }
            else
            {
                RecipesMessage = "Your BrineZo tools are too old for these buttons: update them " +
                    "(How to install shows how).";
                RecipesMessageIsProblem = true;
            }
            // A failed read, or tools without these powers, say so where install errors
            // say so: one line, overwritable by the next action.
            _listProblem = true;
        }
        else if (_listProblem)
        {
            RecipesMessage = null;
            RecipesMessageIsProblem = false;
            _listProblem = false;
        }
        LoadRecipes();
    }

    private bool _listProblem;

    internal static string Summary(PluginEntry entry)
    {
        var parts = new List<string> { entry.Id };
        // Example: an entry wanting signals and taps with two signals reads "id · 2 signals ·
        // hears taps". A single signal reads "1 signal".
        if (entry.Wants.Contains("signals"))
            parts.Add(entry.Signals.Count == 1 ? "1 signal" : $"{entry.Signals.Count} signals");
        if (entry.Wants.Contains("status"))
            parts.Add("reads the level");
        if (entry.Wants.Contains("taps"))
            parts.Add("hears taps");
        if (entry.Wants.Contains("effects"))
            parts.Add("short light effects");
        return string.Join(" · ", parts);
    }

    private RecipeList? _recipes;

    private void LoadRecipes()
    {
        var ready = _recipes?.Status == RecipeToolsStatus.Ready;
        RecipesNeedTools = _recipes?.Status is RecipeToolsStatus.NeedsTools or RecipeToolsStatus.NeedsUpdate;
        foreach (var row in RecipeRows)
        {
            // When the tools answer but don't list a bundled recipe, that row shows a default
            // not-running state instead of none.
            var state = ready
                ? _recipes!.Recipes.FirstOrDefault(r => r.Name == row.Info.Name)
                    ?? new RecipeState(row.Info.Name, false, false, "not_running", false, false)
                : null;
            row.Load(state, RecipesBusy);
            // The status text overrides whatever Load set. It reads "Checking…" before the first
            // answer, then the failure or update text. Ready and NeedsTools keep the row's own
            // status.
            if (_recipes is null)
                row.Status = "Checking…";
            else if (_recipes.Status == RecipeToolsStatus.Failed)
                row.Status = "Couldn't read its state";
            else if (_recipes.Status == RecipeToolsStatus.NeedsUpdate)
                row.Status = "Needs newer BrineZo tools";
        }
    }

    private Task RunRecipeAsync(RecipeRowViewModel row, RecipeAction action)
        => RunRecipeActionAsync(row, action);

    private async Task<RecipeToolsStatus?> RunRecipeActionAsync(RecipeRowViewModel row, RecipeAction action)
    {
        // A second action while one runs only re-loads the rows so they show the busy state. The
        // null result makes RemoveRecipeAsync stop before touching the approvals.
        if (RecipesBusy)
        {
            LoadRecipes();
            return null;
        }
        RecipesBusy = true;
        LoadRecipes();
        // The start message is cleared for actions without their own text, and any earlier problem
        // flag is reset.
        RecipesMessage = action switch
        {
            RecipeAction.Install => $"Starting {row.Name}…",
            RecipeAction.Stop => $"Stopping {row.Name}…",
            RecipeAction.Remove => $"Removing {row.Name}…",
            _ => null,
        };
        RecipesMessageIsProblem = false;
        RecipeToolsStatus result;
        try
        {
            result = await _recipeTools.RunAsync(action, row.Info.Name);
        }
        finally
        {
            // Busy is cleared even if the tool call throws, so the buttons don't stay locked.
            RecipesBusy = false;
        }
        (RecipesMessage, RecipesMessageIsProblem) = result switch
        {
            RecipeToolsStatus.Ready => action switch
            {
                RecipeAction.Install => ($"{row.Name} is running. The first time, click Allow when BrineZo asks.", false),
                RecipeAction.Stop => ($"Stopped {row.Name}; its levels are cleared.", false),
                RecipeAction.Remove => ($"Removed {row.Name}: its settings and saved approval are deleted.", false),
                RecipeAction.StartAtSignIn => ($"{row.Name} starts every time you sign in to Windows.", false),
                _ => ($"{row.Name} doesn't start at sign-in any more.", false),
            },
            RecipeToolsStatus.NeedsTools => ("Needs the BrineZo tools: How to install shows how.", true),
            RecipeToolsStatus.NeedsUpdate => ("Your BrineZo tools are too old for these buttons: update them " +
                "(How to install shows how).", true),
            _ => action switch
            {
                RecipeAction.Install => ($"Couldn't start {row.Name}. " +
                    $"To see why, run brinezo install {row.Info.Name} in a terminal.", true),
                RecipeAction.Stop => ($"{row.Name} wasn't running.", false),
                RecipeAction.Remove => ($"Couldn't remove {row.Name}. Try again in a moment.", true),
                _ => ($"Couldn't change whether {row.Name} starts at sign-in.", true),
            },
        };
        // The recipe state is re-read after every action, failed ones too, so the buttons match
        // what the tools now report.
        await RefreshRecipesAsync();
        return result;
    }

    private async Task RemoveRecipeAsync(RecipeRowViewModel row)
    {
        if (!await ConfirmDialog.AskAsync(_owner(), $"Remove {row.Name}?",
                "Stops it, deletes its settings file and saved approval, and stops it starting at " +
                "sign-in. You can install it again any time.",
                confirmText: "Remove"))
            return;
        var result = await RunRecipeActionAsync(row, RecipeAction.Remove);
        // The stored approval is dropped only when the tools confirmed the removal. On any other
        // result the row and its approval stay.
        if (result != RecipeToolsStatus.Ready)
            return;
        // The service forgot the approval when its files are gone, but the
        // app's persisted list must follow: the next snapshot would re-add
        // the row. Same round trip the connections page's own Revoke takes.
        if (_controller.Settings.Plugins.Approved.Any(p => p.Id == row.Info.PluginId))
            await _controller.UpdateSettingsAsync(s => s with
            {
                Plugins = s.Plugins with
                {
                    Approved = s.Plugins.Approved.Where(p => p.Id != row.Info.PluginId).ToList(),
                },
            });
    }

    private void OpenRecipeSettings(RecipeRowViewModel row)
    {
        // The outcome replaces the recipe message, so an older problem line is overwritten.
        if (_recipeTools.OpenSettings(row.Info.Name))
            (RecipesMessage, RecipesMessageIsProblem) =
                ($"Opened {row.Name}'s settings in Notepad. Save the file; it reads it again " +
                 "within a few seconds.", false);
        else
            (RecipesMessage, RecipesMessageIsProblem) =
                ($"{row.Name} has no settings file yet: install it first.", true);
    }

    private void SetCategoryEnabled(PluginCategory category, bool enabled)
    {
        // These settings writes are fire-and-forget. The next snapshot brings the stored value
        // back through Update.
        _ = _controller.UpdateSettingsAsync(s => s with
        {
            Plugins = s.Plugins with
            {
                Categories = category switch
                {
                    PluginCategory.Assistants => s.Plugins.Categories with { Assistants = enabled },
                    PluginCategory.Recipes => s.Plugins.Categories with { Recipes = enabled },
                    _ => s.Plugins.Categories with { Programs = enabled },
                }
            }
        });
    }

    private void SetPluginEnabled(string id, bool enabled)
    {
        _ = _controller.UpdateSettingsAsync(s => s with
        {
            Plugins = s.Plugins with
            {
                Approved = s.Plugins.Approved
                    .Select(p => p.Id == id ? p with { Enabled = enabled } : p).ToList(),
            },
        });
    }

    private async Task RevokeAsync(PluginRowViewModel row)
    {
        if (!await ConfirmDialog.AskAsync(_owner(), $"Revoke {row.Name}?",
                "It stops at once and its token stops working. If it asks again, BrineZo asks you again.",
                confirmText: "Revoke"))
            return;
        // Removing the entry is the whole revocation. The next snapshot drops the row through the
        // reconcile in Update.
        await _controller.UpdateSettingsAsync(s => s with
        {
            Plugins = s.Plugins with
            {
                Approved = s.Plugins.Approved.Where(p => p.Id != row.Id).ToList(),
            },
        });
    }

    partial void OnEnabledChanged(bool value)
    {
        if (_loading)
            return;
        // A user toggle is written straight to settings. Changes loaded from a snapshot are
        // skipped by the _loading check.
        _ = _controller.UpdateSettingsAsync(s => s with
        {
            Plugins = s.Plugins with { Enabled = value },
        });
    }
}
