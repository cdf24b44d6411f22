using BrineZo.Core;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Core;

/// <summary>settings.json: load (missing, damaged, older schema), normalize and save.</summary>
public sealed class SettingsStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2025, 3, 4, 9, 30, 15, TimeSpan.Zero));

    private string FilePath => _dir.File("settings.json");

    private SettingsStore Store() => new(FilePath, _clock);

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void A_missing_file_loads_the_defaults_without_writing()
    {
        var load = Store().Load();

        Assert.Equal((SettingsLoadOutcome.Defaults, (string?)null), (load.Outcome, load.BadFilePath));
        Assert.Equal(SettingsJson.Serialize(SettingsNormalizer.Normalize(null)), SettingsJson.Serialize(load.Settings));
        Assert.False(File.Exists(FilePath));
    }

    [Theory]
    [InlineData("{ \"schemaVersion\": 3, ")]
    [InlineData("null")]
    [InlineData("[]")]
    [InlineData("{ \"look\": { \"night\": { \"from\": \"25:00\" } } }")]
    public void A_damaged_file_is_set_aside_under_a_new_name_and_the_defaults_load(string text)
    {
        File.WriteAllText(FilePath, text);
        var first = Store().Load();

        Assert.Equal(SettingsLoadOutcome.Recovered, first.Outcome);
        Assert.Equal(_dir.File("settings.bad-20250304-093015.json"), first.BadFilePath);
        Assert.Equal(text, File.ReadAllText(first.BadFilePath!));
        Assert.False(File.Exists(FilePath));
        Assert.Equal(AppSettings.CurrentSchemaVersion, first.Settings.SchemaVersion);

        File.WriteAllText(FilePath, text);
        Assert.Equal(_dir.File("settings.bad-20250304-093015-1.json"), Store().Load().BadFilePath);
    }

    [Theory]
    [InlineData(1, 1)]
    [InlineData(2, 5)]
    public void An_older_schema_is_migrated_on_load(int version, int pollMinutes)
    {
        File.WriteAllText(FilePath, $$"""
            {
              // hand edits keep their comments
              "schemaVersion": {{version}},
              "sources": { "calendarLink": { "pollMinutes": 5 } },
              "look": { "night": { "enabled": true, "action": "Dim50", "dimPercent": 20 } },
            }
            """);

        var load = Store().Load();

        Assert.Equal(SettingsLoadOutcome.Loaded, load.Outcome);
        Assert.Equal(AppSettings.CurrentSchemaVersion, load.Settings.SchemaVersion);
        Assert.Equal(pollMinutes, load.Settings.Sources.CalendarLink.PollMinutes);
        Assert.Equal((NightAction.Dim, 50, true),
            (load.Settings.Look.Night.Action, load.Settings.Look.Night.DimPercent, load.Settings.Look.Night.Enabled));
    }

    [Fact]
    public void Save_normalizes_replaces_the_file_and_loads_back_the_same()
    {
        File.WriteAllText(FilePath, "{}");
        var saved = Store().Save(new AppSettings
        {
            Meters = [new MeterEntry { Mac = "AA-BB-CC-DD-EE-FF", Edition = Edition.Doorway, LastPort = "com3" }],
            Hold = new HoldSection { Mode = HoldMode.ForDuration, DurationMinutes = 47 },
            Levels = new LevelsSection
            {
                CombineMode = CombineMode.Ranked,
                Overrides = new Dictionary<string, Status?> { ["slack.dnd"] = Status.Focus, ["Nope.Gone"] = Status.Away },
            },
            Labels = new LabelsSection { Pack = LabelPack.Gamer, Names = new Dictionary<string, string> { ["3"] = "  Phone " } },
        });

        Assert.Equal(("aabbccddeeff", "COM3"), (saved.Meters[0].Mac, saved.Meters[0].LastPort));
        Assert.Equal(45, saved.Hold.DurationMinutes);
        Assert.Equal(new Dictionary<string, Status?> { ["Slack.Dnd"] = Status.Focus }, saved.Levels.Overrides);
        Assert.Equal(new Dictionary<string, string> { ["3"] = "Phone" }, saved.Labels.Names);

        var load = Store().Load();
        Assert.Equal(SettingsLoadOutcome.Loaded, load.Outcome);
        Assert.Equal(SettingsJson.Serialize(saved), SettingsJson.Serialize(load.Settings));
        Assert.Equal(["settings.json"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));
    }

    [Theory]
    [InlineData(0, 5, 3, 10, 80, PluginRules.DefaultPort)]
    [InlineData(47, 45, 42, 40, 50000, 50000)]
    [InlineData(1000, 480, 250, 100, 70000, PluginRules.DefaultPort)]
    public void Normalize_brings_numbers_onto_their_steps_and_into_range(
        int minutes, int wantMinutes, int brightness, int wantBrightness, int port, int wantPort)
    {
        var s = SettingsNormalizer.Normalize(new AppSettings
        {
            Hold = new HoldSection { DurationMinutes = minutes, FlashSeconds = 61 },
            Look = new LookSection { BrightnessPercent = brightness, FlashPerSecond = double.NaN },
            Plugins = new PluginsSection { Port = port },
            Sources = new SourcesSection { CalendarLink = new CalendarLinkSection { PollMinutes = minutes } },
        });

        Assert.Equal((wantMinutes, 0), (s.Hold.DurationMinutes, s.Hold.FlashSeconds));
        Assert.Equal((wantBrightness, 2.0), (s.Look.BrightnessPercent, s.Look.FlashPerSecond));
        Assert.Equal(wantPort, s.Plugins.Port);
        Assert.Equal(Math.Clamp(minutes, 1, 60), s.Sources.CalendarLink.PollMinutes);
    }

    [Fact]
    public void Normalize_drops_entries_it_cannot_use_and_keeps_the_rest()
    {
        var s = SettingsNormalizer.Normalize(new AppSettings
        {
            Meters =
            [
                new MeterEntry { Mac = "aa:bb:cc:dd:ee:ff", PresetsHash = "0123456789abcdef" },
                new MeterEntry { Mac = "AABBCCDDEEFF", PresetsHash = "nothex" },
                new MeterEntry { Mac = "aa bb cc dd ee ff" },
                new MeterEntry { Mac = "112233445566", Edition = (Edition)9, PresetsHash = "0123" },
            ],
            Levels = new LevelsSection { Ranking = [SourceId.Plugin, SourceId.Calendar, SourceId.Calendar, (SourceId)42] },
            Calendar = new CalendarSection { FocusKeywords = [" Deep work ", "deep WORK", "", new string('x', 41), "Focus"] },
            Look = new LookSection { StarColors = ["#00ff00", "nope"], LipColor = "abc" },
            Hold = new HoldSection { Mode = (HoldMode)9 },
            Plugins = new PluginsSection
            {
                Approved =
                [
                    new PluginEntry { Id = "Bad Id" },
                    new PluginEntry
                    {
                        Id = "com.example.timer", Name = "  ", Wants = ["taps", "everything"],
                        Signals = [new("busy", "Busy\u200B now", Status.Off), new("level-3", "x", null), new("busy", "again", null)],
                    },
                ],
            },
        });

        Assert.Equal(["aabbccddeeff", "112233445566"], s.Meters.Select(m => m.Mac));
        Assert.Equal(("0123456789abcdef", (string?)null, Edition.Unknown),
            (s.Meters[0].PresetsHash, s.Meters[1].PresetsHash, s.Meters[1].Edition));
        Assert.Equal(Combiner.DefaultRanking.Count, s.Levels.Ranking.Count);
        Assert.Equal(SourceId.Calendar, s.Levels.Ranking[0]);
        Assert.Equal(["Deep work", "Focus"], s.Calendar.FocusKeywords);
        Assert.Equal(["#00FF00", LookSection.Gold, LookSection.Gold], s.Look.StarColors.Take(3));
        Assert.Equal((LookSection.SoftWhite, HoldMode.UntilNextChange), (s.Look.LipColor, s.Hold.Mode));
        var plugin = Assert.Single(s.Plugins.Approved);
        Assert.Equal("com.example.timer", plugin.Name);
        Assert.Equal(["taps"], plugin.Wants);
        Assert.Equal(new PluginSignalEntry("busy", "Busy now", null), Assert.Single(plugin.Signals));
    }
}
