using Avalonia.Headless.XUnit;
using BrineZo.App.Services;
using BrineZo.App.Views.Settings;
using BrineZo.App.Views.Wizard;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using Microsoft.Extensions.Logging.Abstractions;
using StandIns.Meter;

namespace BrineZo.Tests.Screens;

/// <summary>The setup wizard as the program opens it, on a controller whose hub finds the stand-in
/// meter's USB line (the SerialPort stand-in), Improv included.</summary>
[Collection(BrineZo.Tests.StandIns.SerialLineCollection.Name)]
public sealed class WizardTests : IAsyncDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("bz-wizard-").FullName;
    private readonly AppController _controller;
    private readonly MeterSetup _setup;
    private bool _closed, _flyout;

    public WizardTests()
    {
        var locator = new ScannerLocator(new MeterScanner(ports: new WindowsComPortSource()), TimeSpan.Zero);
        _controller = new AppController(new SettingsStore(Path.Combine(_folder, "settings.json")), new MeterHub(locator),
            TimeProvider.System, NullLogger<AppController>.Instance);
        _setup = new MeterSetup(locator, null);
    }

    private (WizardViewModel Model, WizardWindow Window) Open()
    {
        var sources = new SourcesPageViewModel(_controller, new SourceManager(_controller, []), () => null);
        var model = new WizardViewModel(_controller, _setup, sources, () => _closed = true, () => _flyout = true);
        var window = new WizardWindow { DataContext = model };
        window.Show();
        return (model, window);
    }

    [AvaloniaFact]
    public async Task A_meter_on_USB_is_flashed_claimed_put_on_the_wifi_and_setup_finishes_at_the_flyout()
    {
        var com = $"COM{Random.Shared.Next(1000, 100000)}";
        await using var meter = await MeterStandIn.StartAsync(new MeterOptions(0, "BrineZo Desk", "02b20e00a1b2", Com: com,
            Ssid: "Office", OnWifi: false, Announce: false));
        var (wizard, window) = Open();
        Assert.True(wizard.OnPlug);
        Assert.False(wizard.CanNext);

        // The hub finds it on its port; the wizard, on the next snapshot, flashes it and asks.
        await _controller.TickAsync();
        wizard.Update(_controller.Snapshot);
        await FlyoutTests.Until(() => wizard.Flashing);
        Assert.Equal((true, "A1B2", "USB · " + com), (wizard.OnClaim, wizard.UsbShort, wizard.UsbLink));
        // The flash is sent as raw segments, with the nightlight that puts a forgotten one out.
        Assert.Equal((-1, true), ((int)meter.Device.State()["ps"]!, (bool)meter.Device.State()["nl"]!["on"]!));

        await wizard.UseThisMeterCommand.ExecuteAsync(null);
        Assert.Equal("02b20e00a1b2", Assert.Single(_controller.Settings.Meters).Mac);
        Assert.Equal((true, "Step 3 of 4"), (wizard.OnConnect, wizard.StepText));
        Assert.Equal([(true, false), (true, false), (false, true), (false, false)], wizard.Steps.Select(s => (s.IsDone, s.IsCurrent)));

        wizard.AddToWifi = true;
        wizard.Network = "Office";
        wizard.Password = "secret";
        Assert.Equal("Connect", wizard.NextLabel);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.True(wizard.ConnectDone, wizard.ConnectMessage);
        Assert.Equal($"Connected as 127.0.0.1:{meter.Device.WebPort}", wizard.ConnectMessage);
        Assert.True(meter.Device.OnWifi);
        Assert.Equal("", wizard.Password);

        await wizard.NextCommand.ExecuteAsync(null);
        Assert.True(wizard.OnSources);
        Assert.Equal("Finish", wizard.NextLabel);
        await wizard.NextCommand.ExecuteAsync(null);
        Assert.True(_controller.Settings.App.FirstRunDone);
        Assert.True(_closed && _flyout);
        window.Close();
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Skipping_or_closing_the_wizard_marks_first_run_done_without_the_flyout(bool skip)
    {
        var (wizard, window) = Open();
        if (skip) await wizard.SkipCommand.ExecuteAsync(null);
        window.Close();
        await FlyoutTests.Until(() => _controller.Settings.App.FirstRunDone);
        Assert.Equal(skip, _closed);
        Assert.False(_flyout);
    }

    public async ValueTask DisposeAsync()
    {
        await _controller.DisposeAsync();
        await _controller.Meters.DisposeAsync();
        Directory.Delete(_folder, true);
    }
}
