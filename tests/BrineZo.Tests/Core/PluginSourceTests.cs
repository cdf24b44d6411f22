using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Core;

/// <summary>Plugin signals: approved plugins set signals with a time limit, and the level follows them.</summary>
public sealed class PluginSourceTests
{
    private const string Id = "com.example.timer";
    private readonly FakeTimeProvider _clock = new(new DateTimeOffset(2025, 3, 4, 9, 0, 0, TimeSpan.Zero));

    private static PluginsSection Plugins(bool enabled = true, bool programs = true) => new()
    {
        Enabled = enabled,
        Categories = new CategoriesSection { Programs = programs },
        Approved = [new PluginEntry { Id = Id, Name = "Timer", Signals = [new("busy", "Timer running", Status.Focus)] }],
    };

    [Fact]
    public void A_plugin_signal_lights_its_level_until_its_time_runs_out()
    {
        var settings = new AppSettings { Plugins = Plugins() };
        var engine = new StatusEngine(settings.ToEngine(), _clock);
        var set = new PluginSet(_clock);
        var reports = new List<string>();
        set.Reported += names => { reports.Add(string.Join(",", names)); engine.Report(SourceId.Plugin, names); };
        set.Sync(settings.Plugins);

        Assert.Null(set.Find(Id)!.Set(["busy"], ttlSeconds: 30));
        Assert.Equal(Status.Focus, engine.Evaluate(_clock.GetUtcNow()));
        Assert.Equal(TimeSpan.FromSeconds(30), set.Find(Id)!.ExpiresIn);

        _clock.Advance(TimeSpan.FromSeconds(29));
        set.Tick();
        Assert.Equal([$"{Id}/busy"], set.Active);

        _clock.Advance(TimeSpan.FromSeconds(1));
        Assert.Empty(set.Find(Id)!.Active);       // past its time even before the tick
        set.Tick();
        Assert.Equal([$"{Id}/busy", ""], reports);
        Assert.Null(engine.Explain(_clock.GetUtcNow()).Winner);
    }

    [Theory]
    [InlineData(0, "busy", "bad_ttl")]
    [InlineData(601, "busy", "bad_ttl")]
    [InlineData(600, "Busy", "bad_signal")]
    [InlineData(600, "lunch", "unknown_signal")]
    [InlineData(1, "level-6", null)]
    public void Set_accepts_only_declared_signals_or_levels_for_one_to_six_hundred_seconds(int ttl, string signal, string? error)
    {
        var source = new PluginSource(Id, ["busy"], _clock);
        Assert.Equal("plugin_off", source.Set(["busy"], 30));
        source.StartAsync();

        Assert.Equal(error, source.Set([signal], ttl));
        Assert.Equal(error is null ? [$"{Id}/{signal}"] : [], source.EngineActive);
        Assert.Equal("bad_level", source.SetLevel(Status.Off, 30));
        Assert.Null(source.SetLevel(Status.Camera, 30));
        Assert.Equal([$"{Id}/level-flash"], source.EngineActive);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void Switching_a_plugin_off_stops_it_and_takes_its_signals_down(bool enabled, bool programs)
    {
        var set = new PluginSet(_clock);
        var reports = new List<string>();
        set.Reported += names => reports.Add(string.Join(",", names));
        set.Sync(Plugins());
        var source = set.Find(Id)!;
        source.Set(["busy"], 60);

        set.Sync(Plugins() with { Approved = [new PluginEntry { Id = Id, Signals = [new("lunch", "Lunch", null)] }] });
        Assert.Same(source, set.Find(Id));          // a running plugin keeps running, with its new signals
        Assert.Null(source.Set(["lunch"], 60));

        set.Sync(Plugins(enabled, programs));

        Assert.Null(set.Find(Id));
        Assert.Equal([$"{Id}/busy", $"{Id}/lunch", ""], reports);
        Assert.Equal("plugin_off", source.Set(["busy"], 60));
    }
}
