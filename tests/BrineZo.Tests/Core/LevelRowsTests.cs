using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.Core;

/// <summary>Settings › Levels: rows that group signals, their values and the overrides they write.</summary>
public sealed class LevelRowsTests
{
    private static LevelRow Row(string label) => LevelRows.All.Single(r => r.Label == label);

    [Fact]
    public void Every_default_signal_has_one_row_and_a_group_sits_together()
    {
        var keys = LevelRows.All.SelectMany(r => r.Keys).ToList();
        Assert.Equal(keys.Count, keys.Distinct().Count());
        Assert.Equal(LevelMap.Default.Entries.Keys.ToHashSet(), keys.ToHashSet());

        var groups = LevelRows.All.Select(r => r.Group).ToList();
        var runs = groups.Where((g, i) => i == 0 || groups[i - 1] != g).ToList();
        Assert.Equal(runs.Count, runs.Distinct().Count());
    }

    [Fact]
    public void A_grouped_row_sets_all_its_signals_and_reads_mixed_when_they_disagree()
    {
        var row = Row("Status Away or Be right back");
        var none = new Dictionary<string, Status?>();
        Assert.Equal(new RowValue(Status.Away, false), LevelRows.Value(row, none));

        var set = LevelRows.Set(row, Status.Focus, new Dictionary<string, Status?> { ["Slack.Dnd"] = Status.Away });
        Assert.Equal(new RowValue(Status.Focus, false), LevelRows.Value(row, set));
        Assert.True(LevelRows.IsChanged(row, set));
        var map = SettingsMapping.MapFrom(set);
        Assert.Equal((Status.Focus, Status.Focus, Status.Away),
            (map.Resolve(Signal.TeamsLog.Status("Away")), map.Resolve(Signal.TeamsLog.Status("BeRightBack")), map.Resolve(Signal.Slack.Dnd)));

        var mixed = new Dictionary<string, Status?>(set) { ["TeamsLog.Away"] = Status.Away };
        Assert.Equal(new RowValue(null, true), LevelRows.Value(row, mixed));

        var back = LevelRows.Set(row, Status.Away, set);
        Assert.Equal(new Dictionary<string, Status?> { ["Slack.Dnd"] = Status.Away }, back);
        Assert.False(LevelRows.IsChanged(row, back));
    }

    [Theory]
    [InlineData(null, 0)]
    [InlineData(Status.Off, 2)]
    public void A_row_whose_default_is_no_opinion_stores_only_a_change(Status? level, int stored)
    {
        var row = Row("Status Available or Appear offline");

        var overrides = LevelRows.Set(row, level, new Dictionary<string, Status?>());

        Assert.Equal(stored, overrides.Count);
        Assert.Equal(new RowValue(level, false), LevelRows.Value(row, overrides));
    }

    [Fact]
    public void An_approved_plugin_gets_a_row_per_signal_then_one_per_level_it_may_set()
    {
        var plugins = new PluginsSection
        {
            Approved = [new PluginEntry { Id = "com.example.timer", Name = "Timer", Signals = [new("busy", "Timer running", Status.Focus)] }],
        };

        var rows = LevelRows.ForPlugins(plugins);

        Assert.Equal(9, rows.Count);
        Assert.All(rows, r => Assert.Equal("Timer", r.Group));
        Assert.Equal(("Timer running", false, "plugin:com.example.timer/busy"), (rows[0].Label, rows[0].More, rows[0].Id));
        Assert.Equal(("Sets 0 stars directly", true), (rows[1].Label, rows[1].More));
        Assert.Equal(("Sets Flash directly", "plugin:com.example.timer/level-flash"), (rows[^1].Label, rows[^1].Id));
        var defaults = SettingsMapping.DefaultMap(plugins);
        Assert.Equal(new RowValue(Status.Focus, false), LevelRows.Value(rows[0], new Dictionary<string, Status?>(), defaults));
        Assert.Equal(new RowValue(Status.Camera, false), LevelRows.Default(rows[^1], defaults));
    }
}
