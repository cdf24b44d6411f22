/*
 * Backs the Levels settings page: it builds row groups from the fixed level rows and the current
 * plugins, and keeps the page's observable state in step with an `AppSnapshot` through `Update`.
 * Every user edit becomes a function from old to new `AppSettings`, which `Save` hands to the
 * controller without waiting for it. The `_loading` flag is raised while `Update` copies settings
 * into the bound properties, so their generated change handlers do not save those values back.
 */
using System.Collections.ObjectModel;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

public sealed partial class LevelsPageViewModel : PageViewModel
{
    private readonly AppController _controller;
    private readonly Func<Window?> _owner;
    /// <summary>
    /// True only while `Update` runs; the `On…Changed` handlers return early when it is set.
    /// </summary>
    private bool _loading;

    public LevelsPageViewModel(AppController controller, Func<Window?>? owner = null)
    {
        _controller = controller;
        // With no owner given, the confirm dialogs receive a null owner window.
        _owner = owner ?? (() => null);
        // Fixed rows are grouped by `Row.Group`, with groups in the order each first appears; each
        // row gets `SetRow` as its write callback.
        foreach (var group in LevelRows.All.Select(r => new LevelRowViewModel(r, SetRow))
                     .GroupBy(r => r.Row.Group)
                     .Select(g => new LevelGroupViewModel(g.Key, [.. g])))
            Groups.Add(group);
        Names = [.. LevelLabels.Levels.Select(l => new LevelNameViewModel(l, SetName))];
        // Fills the page from the controller's current snapshot straight away.
        Update(controller.Snapshot);
    }

    public ObservableCollection<LevelGroupViewModel> Groups { get; } = [];

    // The plugin rows' identity (what they write, what they read, their labels).
    // Plugins come and go after the page is built, so every update rebuilds the
    // plugin groups from `LevelRows.ForPlugins` before rows are updated — but
    // only when the identity changed, so a click inside a plugin group survives
    // the status ticks that rebuild everything else.
    private string _pluginRowsKey = "";

    public override SettingsPage Page => SettingsPage.Levels;
    public override string Title => "Levels";
    public override string Description =>
        "How many stars each status shows, which calendar events count, and what wins when sources disagree.";

    public IReadOnlyList<LevelNameViewModel> Names { get; }

    [ObservableProperty] public partial bool MeetingPack { get; set; }

    [ObservableProperty] public partial bool GamerPack { get; set; }

    [ObservableProperty] public partial bool IncludeTentative { get; set; }

    [ObservableProperty] public partial bool IncludeAllDay { get; set; }

    public ObservableCollection<string> Keywords { get; } = [];

    [ObservableProperty] public partial string NewKeyword { get; set; } = "";

    [ObservableProperty] public partial string? KeywordError { get; set; }

    [ObservableProperty] public partial bool HighestWins { get; set; }

    [ObservableProperty] public partial bool Ranked { get; set; }

    public ObservableCollection<RankItem> Ranking { get; } = [];

    public override void Update(AppSnapshot snapshot)
    {
        _loading = true;
        var settings = snapshot.Settings;
        var labels = snapshot.Labels;

        // Runs before the row loop, so plugin rows added here get their values in the same pass.
        SyncPluginGroups(settings.Plugins);

        // Built from the plugins once per update and shared by every row, fixed and plugin alike.
        var map = SettingsMapping.DefaultMap(settings.Plugins);
        foreach (var row in Groups.SelectMany(g => g.Main.Concat(g.More)))
            row.Update(settings.Levels.Overrides, settings.Calendar.IncludeTentative, labels, map);

        // The pack is stored as one value and shown as two booleans; a pack that is neither
        // Meeting nor Gamer leaves both false.
        MeetingPack = settings.Labels.Pack == LabelPack.Meeting;
        GamerPack = settings.Labels.Pack == LabelPack.Gamer;
        foreach (var name in Names)
            name.Update(settings.Labels);

        IncludeTentative = settings.Calendar.IncludeTentative;
        IncludeAllDay = settings.Calendar.IncludeAllDay;
        // The list is rebuilt only when its contents differ, so a tick with unchanged keywords
        // leaves the bound collection untouched.
        if (!Keywords.SequenceEqual(settings.Calendar.FocusKeywords))
        {
            Keywords.Clear();
            foreach (var keyword in settings.Calendar.FocusKeywords)
                Keywords.Add(keyword);
        }

        HighestWins = settings.Levels.CombineMode == CombineMode.HighestWins;
        Ranked = settings.Levels.CombineMode == CombineMode.Ranked;
        // Each item gets its 1-based position and two flags, `i > 0` and `i < Count - 1`; with
        // three sources, the first item gets (1, false, true) and the last gets (3, true, false).
        List<RankItem> ranking =
        [
            .. settings.Levels.Ranking.Select((id, i) =>
                new RankItem(
                    id,
                    Words.SourceName(id),
                    i + 1,
                    i > 0,
                    i < settings.Levels.Ranking.Count - 1))
        ];
        // This is compared with `RankItem`'s own equality; if the lists match, `Ranking` is left
        // as it is.
        if (!Ranking.SequenceEqual(ranking))
        {
            Ranking.Clear();
            foreach (var item in ranking)
                Ranking.Add(item);
        }

        _loading = false;
    }

    private void SetRow(LevelRow row, Status? level)
    {
        // The overrides are worked out from the settings the controller passes in, not from the
        // last snapshot, using a map built from those settings' plugins.
        Save(s => s with
        {
            Levels = s.Levels with
            {
                Overrides = LevelRows.Set(row, level, s.Levels.Overrides, SettingsMapping.DefaultMap(s.Plugins)),
            },
        });
    }

    // Rebuilds the plugin rows' groups from the current plugins, when — and only
    // when — those rows' identity changed, so the page follows installs,
    // updates, and removals. `Update(snapshot)` runs on every poll tick; a fresh
    // `LevelGroupViewModel` there would replace a group mid-`HandleClick`, which
    // then scrolls the one refusal that needs it visible out of view.
    private void SyncPluginGroups(PluginsSection plugins)
    {
        var rows = LevelRows.ForPlugins(plugins);
        // The key joins group, id and label per row, for example "G/a/A|G/b/B"; with no plugin
        // rows it is empty and so matches the initial value.
        var key = string.Join("|", rows.Select(r => r.Group + "/" + r.Id + "/" + r.Label));
        if (key == _pluginRowsKey)
            return;
        _pluginRowsKey = key;

        // Copied with `ToList` first because `Groups` is changed inside the loop.
        foreach (var group in Groups.Where(g => g.IsPlugin).ToList())
            Groups.Remove(group);
        // Plugin rows are grouped by the text before the first '/' in their first key's name, so
        // "x/y" and "x/z" share a group, which takes its title from the first row's `Group`.
        foreach (var group in rows
                     .Select(r => new LevelRowViewModel(r, SetRow))
                     .GroupBy(r => r.Row.Keys[0].Name.Split('/')[0]))
            Groups.Add(new LevelGroupViewModel(group.First().Row.Group, [.. group], isPlugin: true));
    }

    [RelayCommand]
    private async Task Reset()
    {
        // Nothing is saved if the dialog is not confirmed.
        if (!await ConfirmDialog.AskAsync(
                _owner(),
                "Reset levels?",
                "Every signal goes back to its default level.",
                "Reset"))
            return;
        // An empty overrides dictionary puts every row back to its default level.
        Save(s => s with
        {
            Levels = s.Levels with { Overrides = new Dictionary<string, Status?>() },
        });
    }

    [RelayCommand]
    private void AddKeyword()
    {
        // Checked against the keywords shown on the page; a non-null error stops the add and stays
        // visible.
        KeywordError = Validation.KeywordError(NewKeyword, Keywords);
        if (KeywordError is not null)
            return;
        // The trimmed text is saved, and the entry box is cleared before the save is sent.
        var keyword = NewKeyword.Trim();
        NewKeyword = "";
        Save(s => s with
        {
            Calendar = s.Calendar with { FocusKeywords = [.. s.Calendar.FocusKeywords, keyword] },
        });
    }

    [RelayCommand]
    private void RemoveKeyword(string keyword)
        => Save(s => s with
        {
            Calendar = s.Calendar with
            {
                FocusKeywords = [.. s.Calendar.FocusKeywords.Where(k => k != keyword)],
            },
        });

    [RelayCommand]
    private void MoveUp(RankItem item) => Move(item.Source, -1);

    [RelayCommand]
    private void MoveDown(RankItem item) => Move(item.Source, +1);

    private void Move(SourceId source, int by)
        => Save(s =>
        {
            var order = s.Levels.Ranking.ToList();
            var index = order.IndexOf(source);
            var target = index + by;
            // A source that is not found (index -1), or a move past either end, returns `s`
            // unchanged; for example, moving up the item at index 0 gives target -1.
            if (index < 0 || target < 0 || target >= order.Count)
                return s;
            (order[index], order[target]) = (order[target], order[index]);
            return s with { Levels = s.Levels with { Ranking = order } };
        });

    private void SetName(Status level, string text)
        => Save(s =>
        {
            // Works on a copy, so `s.Labels.Names` is left as it was until the new dictionary
            // replaces it.
            var names = new Dictionary<string, string>(s.Labels.Names);
            var key = LevelLabels.Key(level);
            var cleaned = LevelLabels.Clean(text);
            // A null result from `Clean` removes the custom name for that level instead of storing
            // it.
            if (cleaned is not null)
                names[key] = cleaned;
            else
                names.Remove(key);
            // If the edited dictionary has the same keys and values, `s` is returned as it is;
            // renaming a level to the text it already has changes nothing.
            return names.Count == s.Labels.Names.Count
                && names.All(n => s.Labels.Names.TryGetValue(n.Key, out var old) && old == n.Value)
                ? s
                : s with { Labels = s.Labels with { Names = names } };
        });

    [RelayCommand]
    private async Task ResetNames()
    {
        if (!await ConfirmDialog.AskAsync(
                _owner(),
                "Reset level names?",
                "Every level goes back to its Meeting name.",
                "Reset"))
            return;
        // Per-name errors are cleared here because the names they refer to are about to be
        // replaced.
        foreach (var name in Names)
            name.Error = null;
        // A fresh `LabelsSection` replaces both the pack and every custom name.
        Save(s => s with { Labels = new LabelsSection() });
    }

    /// <summary>
    /// The returned task is discarded, so callers carry on without waiting for the settings write
    /// to finish.
    /// </summary>
    private void Save(Func<AppSettings, AppSettings> change)
        => _ = _controller.UpdateSettingsAsync(change);

    // Only the pack changes; overrides are left alone so a customised
    // level carries across the switch.
    partial void OnMeetingPackChanged(bool value)
    {
        // Unchecking is ignored: the pack is saved when one option becomes true, not when the
        // other is cleared.
        if (_loading || !value)
            return;
        Save(s => s with { Labels = s.Labels with { Pack = LabelPack.Meeting } });
    }

    partial void OnGamerPackChanged(bool value)
    {
        if (_loading || !value)
            return;
        Save(s => s with { Labels = s.Labels with { Pack = LabelPack.Gamer } });
    }

    partial void OnIncludeTentativeChanged(bool value)
    {
        // Unlike the pack and combine-mode options, this checkbox saves in both directions.
        if (_loading)
            return;
        Save(s => s with { Calendar = s.Calendar with { IncludeTentative = value } });
    }

    partial void OnIncludeAllDayChanged(bool value)
    {
        if (_loading)
            return;
        Save(s => s with { Calendar = s.Calendar with { IncludeAllDay = value } });
    }

    partial void OnHighestWinsChanged(bool value)
    {
        // As with the packs, only the option that becomes true saves the combine mode.
        if (_loading || !value)
            return;
        Save(s => s with { Levels = s.Levels with { CombineMode = CombineMode.HighestWins } });
    }

    partial void OnRankedChanged(bool value)
    {
        if (_loading || !value)
            return;
        Save(s => s with { Levels = s.Levels with { CombineMode = CombineMode.Ranked } });
    }
}
