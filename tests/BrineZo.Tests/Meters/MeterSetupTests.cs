using System.Net;
using System.Net.Sockets;
using BrineZo.Core.Wled;
using BrineZo.Meters;

namespace BrineZo.Tests.Meters;

public sealed class MeterSetupTests : IAsyncLifetime
{
    private readonly FakeMeter _meter = new();
    private readonly MeterSetup _setup = new(new ScannerLocator(new MeterScanner()), null);

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _meter.DisposeAsync().AsTask();

    private async Task<DiscoveredMeter> FoundAsync() => (await _setup.ProbeAddressAsync(_meter.Ip, [])).Meter!;

    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Theory]
    [InlineData("meter", AddressOutcome.Found)]
    [InlineData("claimed", AddressOutcome.AlreadyAdded)]
    [InlineData("not ours", AddressOutcome.NoMeter)]
    [InlineData("nobody", AddressOutcome.NoMeter)]
    [InlineData("a name", AddressOutcome.Invalid)]
    public async Task ChecksATypedAddress(string at, AddressOutcome outcome)
    {
        _meter.Name = at == "not ours" ? "WLED" : _meter.Name;
        var address = at switch { "nobody" => $"127.0.0.1:{ClosedPort()}", "a name" => "meter.local", _ => $" {_meter.Ip} " };

        var result = await _setup.ProbeAddressAsync(address, at == "claimed" ? [FakeMeter.Mac.ToUpperInvariant()] : []);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(outcome == AddressOutcome.Found ? _meter.Address : null, result.Meter?.Address);
    }

    [Fact]
    public async Task FindsTheUnclaimedMetersAnnouncedOnTheWifi()
    {
        await using var other = new FakeMeter { Name = "WLED" };
        var setup = new MeterSetup(new ScannerLocator(new MeterScanner(new Announces(_meter.Address, other.Address, _meter.Address))), null);

        var found = Assert.Single(await setup.FindOnWifiAsync([]));

        Assert.Equal((FakeMeter.Mac, _meter.Address, LinkKind.Wifi, Edition.Desk), (found.Mac, found.Address, found.PreferredLink, found.Info.Edition));
        Assert.Empty(await setup.FindOnWifiAsync([FakeMeter.Mac]));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ClaimsAWifiMeterByATapWhileItFlashes(bool tapped)
    {
        var found = await FoundAsync();
        var left = new List<TimeSpan>();

        var claim = _setup.ClaimByTapAsync(found, TimeSpan.FromSeconds(tapped ? 10 : 0.3), new SyncProgress(left), default);
        if (tapped)
        {
            await Wait.Until(() => _meter.Posts.Any(p => p["seg"] is not null));
            await _meter.Tap();
        }
        var result = await claim;

        Assert.Equal(tapped ? ClaimOutcome.Claimed : ClaimOutcome.TimedOut, result.Outcome);
        Assert.Equal(tapped ? (FakeMeter.Mac, _meter.Ip) : (null, null), (result.Meter?.Mac, result.Meter?.LastIp));
        // A claim leaves the meter on for the hub; a time-out puts the flash out.
        Assert.Equal(tapped, _meter.On);
        Assert.True(left.Count > 0 && left.SequenceEqual(left.OrderDescending()));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task FlashesAMeterRedAndBlueUntilTheFlashEndsUnlessItIsKept(bool keep)
    {
        var flash = await _setup.FlashAsync(await FoundAsync());

        Assert.NotNull(flash);
        var blink = _meter.Posts.Last()["seg"]![0]!;
        Assert.Equal((1, 0xFF, 0x4A), (blink["fx"]!.GetValue<int>(), blink["col"]![0]![0]!.GetValue<int>(), blink["col"]![1]![0]!.GetValue<int>()));
        if (keep)
            flash.Keep();
        await flash.DisposeAsync();
        Assert.Equal(keep, _meter.On);
    }

    [Theory]
    [InlineData("AA:BB:CC:DD:4A:3D", "aabbccdd4a3d")]
    [InlineData("aabbccdd4a3", null)]
    public void ClaimsAPluggedInMeterUnderItsNormalizedMac(string mac, string? claimed)
    {
        var meter = new DiscoveredMeter(new MeterInfo("BrineZo Desk", 21, mac, "0.15.0", Ip: "127.0.0.1"), null, "COM7");

        var entry = new ClaimService().ClaimByPlugIn(meter);

        Assert.Equal(claimed, entry?.Mac);
        Assert.Equal(claimed is null ? null : "COM7 127.0.0.1 Desk", entry is null ? null : $"{entry.LastPort} {entry.LastIp} {entry.Edition}");
    }

    [Fact]
    public async Task ReadsEachAnsweringMetersInfoAndStateForTheReport()
    {
        MeterView View(string? ip) => new(FakeMeter.Mac, Edition.Desk, MeterConnection.Connected, null, LinkKind.Wifi, ip, null, null, null);

        var read = await new HttpMeterReportReader().ReadAsync([View(_meter.Ip), View(null), View($"127.0.0.1:{ClosedPort()}")], default);

        var (name, document) = Assert.Single(read);
        Assert.Equal("desk-4a3d", name);
        Assert.Equal(FakeMeter.Mac, document["info"]!["mac"]!.GetValue<string>());
        Assert.Equal(-1, document["state"]!["ps"]!.GetValue<int>());
    }

    /// <summary>Reports on the caller's thread, so the list is complete when the claim returns.</summary>
    private sealed class SyncProgress(List<TimeSpan> left) : IProgress<TimeSpan>
    {
        public void Report(TimeSpan value) => left.Add(value);
    }
}
