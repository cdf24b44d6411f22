using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Core.Wled;
using BrineZo.Meters;
using BrineZo.Tests.Meters;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.App;

/// <summary>
/// The controller as App builds it: a settings file in a temp folder, a MeterHub over a scanner
/// (the meter, when there is one, a <see cref="FakeMeter"/> on loopback, claimed at its address),
/// one clock for both that the test moves, the commands over a shell that records what it was asked to open.
/// </summary>
internal sealed class AppHarness : IAsyncDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("bm-app-").FullName;
    public readonly FakeTimeProvider Time = new(DateTimeOffset.UtcNow);
    public readonly FakeMeter? Meter;
    public readonly MeterHub Hub;
    public readonly AppController Controller;
    public readonly AppCommands Commands;
    public readonly Shell Opened = new();

    public AppHarness(bool meter = false, Func<AppSettings, AppSettings>? settings = null)
    {
        var start = new AppSettings();
        if (meter)
        {
            Meter = new FakeMeter();
            start = start with { Meters = [new MeterEntry { Mac = FakeMeter.Mac, Edition = Edition.Desk, LastIp = Meter.Ip }] };
        }
        if (settings is not null || meter) new SettingsStore(SettingsPath).Save(settings?.Invoke(start) ?? start);
        var scanner = new MeterScanner(wifiLink: uri => new WifiLink(uri, presetSaveGap: TimeSpan.Zero));
        // One clock for both; the meter's own pauses (between its commands) wait real time.
        Hub = new MeterHub(new ScannerLocator(scanner), Time, delay: (span, ct) => Task.Delay(span, ct));
        Controller = new AppController(new SettingsStore(SettingsPath), Hub, Time, NullLogger<AppController>.Instance,
            channelSource: () => null);
        Commands = new AppCommands(Controller, Opened, NullLogger<AppCommands>.Instance);
    }

    public string SettingsPath => Path.Combine(Folder, "settings.json");

    /// <summary>Started as App starts it; with a meter, until the meter is connected and shows the status.</summary>
    public async Task StartAsync()
    {
        await Controller.StartAsync(wireUpHandlers: true);
        if (Meter is null) return;
        await Controller.TickAsync();
        await Wait.Until(() => Hub.AnyConnected);
        await Controller.TickAsync();
    }

    /// <summary>Once the look's presets are on the meter and the quiet after writing them is
    /// over, so a touch counts.</summary>
    public async Task PresetsWrittenAsync()
    {
        await Wait.Until(() => Controller.Settings.Meters.Single().PresetsHash is not null);
        Time.Advance(MeterDriver.AfterSaveQuiet + TimeSpan.FromSeconds(1));
    }

    /// <summary>The presets the meter was told to show, after the first <paramref name="skip"/> posts.</summary>
    public List<int> Shown(int skip = 0) =>
        Meter!.Posts.Skip(skip).Where(p => p["ps"] is not null).Select(p => p["ps"]!.GetValue<int>()).ToList();

    public async ValueTask DisposeAsync()
    {
        await Controller.DisposeAsync();
        await Hub.DisposeAsync();
        if (Meter is not null) await Meter.DisposeAsync();
        Directory.Delete(Folder, true);
    }

    internal sealed class Shell : IShell
    {
        public readonly List<string> Calls = [];
        public void OpenSettings(SettingsPage? page = null) => Calls.Add($"settings {page}");
        public void OpenReportProblem(string? crashFile = null) => Calls.Add("report");
        public void OpenWizard(string? connectMac = null) => Calls.Add($"wizard {connectMac}");
        public void ToggleFlyout() => Calls.Add("flyout");
        public void Quit() => Calls.Add("quit");
    }
}

/// <summary>A source the test drives: it reports what it is told while the manager runs it.</summary>
internal sealed class TestSource(SourceKind kind) : IStatusSource
{
    public SourceKind Kind => kind;
    public SourceState State { get; private set; } = new(kind, SourceHealth.Waiting, "Starting");
    public bool Running { get; private set; }
    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;
    public event Action<SourceState>? StateChanged;

    public void Report(SourceId id, params string[] signals) => Reported?.Invoke(id, signals);

    public Task StartAsync(CancellationToken ct = default)
    {
        Running = true;
        StateChanged?.Invoke(State = new(kind, SourceHealth.Ok, "Connected"));
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        Running = false;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
