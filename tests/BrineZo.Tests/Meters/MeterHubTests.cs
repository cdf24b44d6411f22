using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;
using BrineZo.Meters;

namespace BrineZo.Tests.Meters;

public sealed class MeterHubTests : IAsyncLifetime
{
    private readonly FakeMeter _meter = new();
    private MeterHub _hub = null!;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (_hub is not null)
            await _hub.DisposeAsync();
        await _meter.DisposeAsync();
    }

    /// <summary>A hub holding the meter, claimed with its last IP, connected and showing <paramref name="status"/>.</summary>
    private async Task ConnectAsync(Status? status, int? cap = null)
    {
        // A deadline a loaded machine meets: the look's presets go as ten requests in a row.
        var scanner = new MeterScanner(wifiLink: uri => new WifiLink(uri, timeout: TimeSpan.FromSeconds(10), presetSaveGap: TimeSpan.Zero));
        _hub = new MeterHub(new ScannerLocator(scanner));
        await _hub.SetMetersAsync([new MeterEntry { Mac = FakeMeter.Mac, Edition = Edition.Desk, LastIp = _meter.Ip }]);
        await _hub.SetBrightnessCapAsync(cap);
        if (status is { } shown)
            await _hub.ApplyAsync(shown);
        await _hub.TickAsync();
        await Wait.Until(() => _hub.AnyConnected);
        // Sends the show owed since the socket came up.
        await _hub.TickAsync();
    }

    private List<int> Shown(int skip = 0) =>
        _meter.Posts.Skip(skip).Where(p => p["ps"] is not null).Select(p => p["ps"]!.GetValue<int>()).ToList();

    [Fact]
    public async Task ConnectsAtTheLastIpAndShowsTheStatusWithItsNightlightAndCap()
    {
        await ConnectAsync(Status.InAMeeting, cap: 50);

        Assert.Contains(_meter.Posts, p => p["ps"]?.GetValue<int>() == 5
            && p["nl"]?["on"]?.GetValue<bool>() == true && p["nl"]?["dur"]?.GetValue<int>() == 10);
        Assert.Contains(_meter.Posts, p => p["bri"]?.GetValue<int>() == 128 && p["ps"] is null);
        var view = Assert.Single(_hub.Views);
        Assert.Equal((MeterConnection.Connected, LinkKind.Wifi, Status.InAMeeting), (view.Connection, view.Link, view.Showing));
    }

    [Fact]
    public async Task WritesTheLooksPresetsOnceAndSkipsThemWhenTheHashMatches()
    {
        // No status, so no show from dark holds the write back for the power-on settle.
        await ConnectAsync(null);
        var written = new List<string>();
        _hub.PresetsWritten += (_, hash) => written.Add(hash);

        await _hub.SetLookAsync(new LookSettings());
        await _hub.SetLookAsync(new LookSettings());

        var saved = _meter.Posts.Where(p => p["psave"] is not null).Select(p => p["psave"]!.GetValue<int>());
        Assert.Equal([1, 2, 3, 4, 5, 6, 7, 8, 10, 11], saved);
        Assert.Equal(PresetWriter.Fingerprint(PresetWriter.Build(MeterLayout.Desk, new LookSettings())), Assert.Single(written));
        Assert.True(_hub.Views.Single().PresetsUpToDate);
    }

    [Theory]
    [InlineData("tap", Status.Focus, 3, MeterTouch.Tap)]
    [InlineData("hold", Status.Free, 11, MeterTouch.Hold)]
    [InlineData("double", Status.Camera, 8, MeterTouch.DoubleTap)]
    public async Task ATouchOnTheMeterAsksForALevel(string gesture, Status level, int preset, MeterTouch touch)
    {
        await ConnectAsync(Status.Away);
        await Wait.Until(() => _meter.Preset == 2);
        var asked = new TaskCompletionSource<(string, Status, int, MeterTouch)>();
        _hub.ManualLevelRequested += (mac, s, p, t) => asked.TrySetResult((mac, s, p, t));

        await (gesture switch { "tap" => _meter.Tap(), "hold" => _meter.Hold(), _ => _meter.DoubleTap() });

        Assert.Equal((FakeMeter.Mac, level, preset, touch), await asked.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task IdentifyFlashesTheMeterThenPutsTheStatusBack()
    {
        await ConnectAsync(Status.Away);
        var before = _meter.Posts.Count;

        await _hub.IdentifyAsync(FakeMeter.Mac, TimeSpan.FromMilliseconds(50));

        Assert.Equal([Presets.Camera, 2], Shown(before));
    }

    [Fact]
    public async Task ForgetTurnsTheMeterOffAndDropsIt()
    {
        await ConnectAsync(Status.Away);

        await _hub.ForgetAsync(FakeMeter.Mac);

        Assert.False(_meter.On);
        Assert.Empty(_hub.Views);
    }

    [Fact]
    public async Task FindsAMeterOnUsbAndMergesItWithItsWifiAnnouncement()
    {
        // COM9 can't be opened, so only COM7 answers; the scanner's own factory makes every link.
        var scanner = new MeterScanner(new Announces(_meter.Address), new Ports("COM7", "COM9"),
            usbLink: port => new UsbSerialLink(port, p => p == "COM7" ? _meter.OpenSerial() : throw new IOException("no such port")),
            probeTimeout: TimeSpan.FromMilliseconds(500));
        var locator = new ScannerLocator(scanner, TimeSpan.Zero);
        _hub = new MeterHub(locator);

        await _hub.TickAsync();
        var usb = Assert.Single(_hub.UnclaimedOnUsb);
        var both = Assert.Single(await locator.BrowseWifiAsync(default));
        await using var link = locator.CreateLink(both);
        link.Start();
        await Wait.Until(() => link.IsConnected);

        Assert.Equal(("COM7", LinkKind.Usb, (Uri?)null), (usb.Port, usb.PreferredLink, usb.Address));
        Assert.Equal((_meter.Address, "COM7", LinkKind.Usb), (both.Address, both.Port, both.PreferredLink));
        Assert.Equal(FakeMeter.Mac, (await link.GetInfoAsync()).Mac);
    }

    private sealed class Ports(params string[] names) : IComPortSource
    {
        public IReadOnlyList<string> CandidatePorts() => names;
    }
}
