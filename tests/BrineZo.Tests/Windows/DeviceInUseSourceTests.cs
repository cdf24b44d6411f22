using BrineZo.Core;
using BrineZo.Core.Sources;
using BrineZo.Sources.Windows;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Windows;

/// <summary>Camera and microphone in use, read from the consent store in the registry stand-in.</summary>
[Collection(StandInCollection.Name)]
public sealed class DeviceInUseSourceTests : StandInTest
{
    private static readonly long Opened = new DateTime(2025, 3, 3, 9, 0, 0, DateTimeKind.Utc).ToFileTimeUtc();
    private static readonly long Closed = Opened + TimeSpan.FromMinutes(30).Ticks;
    private readonly FakeTimeProvider _time = new();
    private readonly List<string> _reports = [];

    private DeviceInUseSource Source(SourceKind kind, string capability,
        Func<string, bool>? isRunning = null, bool ignoreObs = false, params string[] excluded)
    {
        var source = new DeviceInUseSource(kind, new RegistryUsageStore(capability, _time),
            () => excluded.ToHashSet(), isRunning ?? (_ => true), _time, () => ignoreObs);
        source.Reported += (id, signals) => _reports.Add($"{id}: {string.Join(", ", signals)}");
        return source;
    }

    private static Dictionary<string, object> Used(long start, long stop) =>
        new() { ["LastUsedTimeStart"] = start, ["LastUsedTimeStop"] = stop };

    [Fact]
    public async Task App_using_the_camera_shows_Camera_until_it_stops()
    {
        var app = ConsentStore + @"webcam\Microsoft.WindowsCamera_8wekyb3d8bbwe";
        WriteRegistry(new() { [ConsentStore + "webcam"] = new() { ["Value"] = "Allow" }, [app] = Used(Opened, 0) });
        var engine = new StatusEngine(clock: _time);
        await using var source = Source(SourceKind.Camera, "webcam");
        source.Reported += engine.Report;

        await source.StartAsync();
        Assert.Equal("Webcam: InUse", _reports.Single());
        Assert.Equal(new SourceState(SourceKind.Camera, SourceHealth.Ok, "In use by Windows Camera"), source.State);
        Assert.Equal(Status.Camera, engine.Evaluate(_time.GetUtcNow()));

        // Windows stamps the stop; the store's watch notices within its interval.
        WriteRegistry(new() { [ConsentStore + "webcam"] = new() { ["Value"] = "Allow" }, [app] = Used(Opened, Closed) });
        _time.Advance(RegistryUsageStore.WatchInterval);
        Assert.Equal("Webcam: ", _reports[^1]);
        Assert.Equal("Not in use", source.State.Detail);
        Assert.NotEqual(Status.Camera, engine.Evaluate(_time.GetUtcNow()));
    }

    [Theory]
    [InlineData(true, new[] { "C:#Apps#call.exe" })]
    [InlineData(false, new[] { "C:#Apps#call.exe", @"C:#Program Files#obs-studio#bin#64bit#OBS64.EXE" })]
    public async Task Microphone_leaves_out_excluded_closed_and_ignored_apps(bool ignoreObs, string[] users)
    {
        var mic = ConsentStore + "microphone";
        WriteRegistry(new()
        {
            [mic] = new() { ["Value"] = "Allow" },
            [mic + @"\Contoso.Chat_1a2b3c"] = Used(Opened, 0),          // excluded by the user
            [mic + @"\Fabrikam.Recorder_9z8y"] = Used(Opened, Closed),  // stopped
            [mic + @"\NonPackaged\C:#Apps#call.exe"] = Used(Opened, 0),
            [mic + @"\NonPackaged\C:#Apps#gone.exe"] = Used(Opened, 0), // exe no longer running
            [mic + @"\NonPackaged\C:#Program Files#obs-studio#bin#64bit#OBS64.EXE"] = Used(Opened, 0),
        });
        await using var source = Source(SourceKind.Microphone, "microphone",
            isRunning: path => !path.EndsWith("gone.exe"), ignoreObs: ignoreObs, "Contoso.Chat_1a2b3c");

        await source.StartAsync();

        Assert.Equal(users, source.Users.Select(u => u.Id).Order());
        Assert.Equal("Microphone: InUse", _reports.Single());
        Assert.Equal(5, source.SeenApps.Count);
    }

    [Fact]
    public async Task Unpackaged_app_counts_while_a_process_of_its_exe_name_runs()
    {
        // This test's own process stands for the app; its record names it by a Windows path.
        var self = System.Diagnostics.Process.GetCurrentProcess().ProcessName;
        var mic = ConsentStore + "microphone";
        WriteRegistry(new() { [mic] = new() { ["Value"] = "Allow" }, [mic + $@"\NonPackaged\C:#Apps#{self}.exe"] = Used(Opened, 0) });
        await using var source = new DeviceInUseSource(SourceKind.Microphone, new RegistryUsageStore("microphone", _time), time: _time);

        await source.StartAsync();

        Assert.Equal("In use by " + self, source.State.Detail);
    }

    [Theory]
    [InlineData("""{"HKEY_CURRENT_USER\\Software": {}}""")]   // no consent store for the device
    [InlineData("""{"HKEY_CURRENT_USER\\Software": """)]      // the hive can't be read
    public async Task Unreadable_store_says_so_and_reports_nothing_in_use(string registry)
    {
        File.WriteAllText(RegistryFile, registry);
        await using var source = Source(SourceKind.Camera, "webcam");

        await source.StartAsync();

        Assert.Equal(SourceHealth.Blocked, source.State.Health);
        Assert.Equal("Can't read", source.State.Detail);
        Assert.Equal("Webcam: ", _reports.Single());
    }

    [Fact]
    public void Watch_calls_back_only_when_the_store_changed()
    {
        var app = ConsentStore + @"webcam\NonPackaged\C:#Apps#call.exe";
        WriteRegistry(new() { [app] = Used(Opened, 0) });
        var store = new RegistryUsageStore("webcam", _time);
        var calls = 0;
        using var watch = store.Watch(() => calls++);

        _time.Advance(RegistryUsageStore.WatchInterval);
        Assert.Equal(0, calls);
        WriteRegistry(new() { [app] = Used(Opened, Closed) });
        _time.Advance(RegistryUsageStore.WatchInterval);
        Assert.Equal(1, calls);
        Assert.Equal(new UsageRecord(@"C:#Apps#call.exe", false, Opened, Closed), store.Read().Records.Single());
    }

    [Fact]
    public void The_dev_file_adds_a_pretend_app_for_each_name_and_skips_other_items()
    {
        WriteRegistry(new() { [ConsentStore + "webcam"] = new() { ["Value"] = "Allow" } });
        var file = Path.Combine(Folder, "dev.json");
        File.WriteAllText(file, """{"webcam": ["Zoom Test", 3]}""");

        var records = new DevUsageStore(new RegistryUsageStore("webcam", _time), "webcam", file).Read().Records;

        Assert.Equal("Dev.ZoomTest_dev", records.Single().Id);
    }
}
