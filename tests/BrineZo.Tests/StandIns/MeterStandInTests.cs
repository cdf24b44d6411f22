using System.Text.Json.Nodes;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;
using BrineZo.Meters;
using Microsoft.Extensions.Time.Testing;
using StandIns.Meter;

namespace BrineZo.Tests.StandIns;

/// <summary>The stand-in meters announce their USB lines in one folder that every scan for ports
/// reads, so the tests that run one take turns.</summary>
[CollectionDefinition(Name)]
public sealed class SerialLineCollection
{
    public const string Name = "Serial lines";
}

/// <summary>The program's meter code driving a stand-in meter on loopback, in-process.</summary>
[Collection(SerialLineCollection.Name)]
public sealed class MeterStandInTests
{
    private static readonly TimeSpan Deadline = TimeSpan.FromSeconds(8);

    [Fact]
    public async Task HubWritesTheLooksPresetsAndShowsTheLevel()
    {
        await using var meter = await MeterStandIn.StartAsync(new MeterOptions(0, "BrineZo Desk", "02b20e000001", Announce: false));
        await using var hub = await ConnectedHubAsync(meter, Status.Focus);

        var written = PresetWriter.Build(MeterLayout.For(Edition.Desk)!, new LookSettings());
        foreach (var id in new[] { 1, 3, 8, 10, 11 })
            Assert.True(JsonNode.DeepEquals(written[id.ToString()], meter.Device.Preset(id)), $"preset {id}");
        Assert.Equal(Presets.For(Status.Focus), (int)meter.Device.State()["ps"]!);
    }

    [Fact]
    public async Task TapOnTheMeterReachesManualLevelRequested()
    {
        await using var meter = await MeterStandIn.StartAsync(new MeterOptions(0, "BrineZo Desk", "02b20e000002", Announce: false));
        var time = new FakeTimeProvider(DateTimeOffset.UtcNow);
        await using var hub = await ConnectedHubAsync(meter, Status.Focus, time);
        // A touch right after the presets are saved is taken for the save's own report.
        time.Advance(MeterDriver.AfterSaveQuiet);
        var requested = new TaskCompletionSource<(string, Status, MeterTouch)>(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.ManualLevelRequested += (mac, status, _, how) => requested.TrySetResult((mac, status, how));

        meter.Device.Touch("tap");

        Assert.Equal(("02b20e000002", Status.OnACall, MeterTouch.Tap), await requested.Task.WaitAsync(Deadline));
    }

    [Theory]
    [InlineData("Office", WifiSetupOutcome.Connected)]
    [InlineData("Elsewhere", WifiSetupOutcome.CouldNotConnect)]
    public async Task UsbMeterIsFoundAndProvisionedByImprov(string ssid, WifiSetupOutcome outcome)
    {
        var com = $"COM{Random.Shared.Next(1000, 100000)}";
        await using var meter = await MeterStandIn.StartAsync(
            new MeterOptions(0, "BrineZo Doorway", "02b20e000003", Leds: 42, Com: com, Ssid: "Office", OnWifi: false, Announce: false));

        Assert.Contains(com, new WindowsComPortSource().CandidatePorts());
        var found = await new MeterScanner(ports: new WindowsComPortSource()).ProbePortAsync(com);
        Assert.Equal(("02b20e000003", Edition.Doorway, com), (found?.Mac, found?.Info.Edition, found?.Port));

        var result = await new WifiSetup().ProvisionAsync(com, ssid, "secret");
        Assert.Equal(new WifiSetupResult(outcome, outcome == WifiSetupOutcome.Connected ? $"127.0.0.1:{meter.Device.WebPort}" : null), result);
    }

    /// <summary>
    /// A hub with the meter claimed at its address, ticked until the look's presets are written and
    /// the level shows. Presets are saved, and the driver's waits pass, without the gaps a real
    /// meter needs.
    /// </summary>
    private static async Task<MeterHub> ConnectedHubAsync(MeterStandIn meter, Status level, TimeProvider? time = null)
    {
        var scanner = new MeterScanner(wifiLink: uri => new WifiLink(uri, presetSaveGap: TimeSpan.Zero));
        var hub = new MeterHub(new ScannerLocator(scanner), time, (_, _) => Task.CompletedTask);
        var written = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        hub.PresetsWritten += (_, _) => written.TrySetResult();
        await hub.SetMetersAsync([new MeterEntry
        {
            Mac = meter.Device.Options.Mac, Edition = Edition.Desk, LastIp = $"127.0.0.1:{meter.Device.WebPort}",
        }]);
        await hub.SetLookAsync(new LookSettings());
        await hub.ApplyAsync(level);
        using var deadline = new CancellationTokenSource(Deadline);
        while (!written.Task.IsCompleted || (int)meter.Device.State()["ps"]! != Presets.For(level))
        {
            await hub.TickAsync(deadline.Token);
            await Task.Delay(50, deadline.Token);
        }
        return hub;
    }
}
