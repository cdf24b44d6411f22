using Avalonia.Headless.XUnit;
using BrineZo.App.Views;
using BrineZo.App.Views.Settings;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;

namespace BrineZo.Tests.Settings;

[Collection("Settings")]
public sealed class MetersPageTests
{
    private static readonly MeterEntry Desk = new() { Mac = "aabbccddee01", Edition = Edition.Desk, ClaimedAt = DateTimeOffset.UnixEpoch };

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_claimed_meter_is_listed_and_forgotten_only_after_confirming(bool confirm)
    {
        using var h = new SettingsHarness();
        await h.Controller.AddMeterAsync(Desk);
        var page = new MetersPageViewModel(h.Controller, h.Commands, h.Setup);
        var card = Assert.Single(page.Cards);
        Assert.True(page.HasMeters);
        Assert.Equal(Desk.Mac, card.Mac);
        // Not linked: nothing to flash, and the badge reads as a problem.
        Assert.False(card.CanFlash);
        await card.FlashCommand.ExecuteAsync(null);
        Assert.False(card.Flashing);

        string? asked = null;
        ConfirmDialog.Answer = title => { asked = title; return confirm; };
        await card.ForgetCommand.ExecuteAsync(null);
        page.Update(h.Controller.Snapshot);
        Assert.StartsWith("Forget ", asked);
        Assert.Equal(confirm ? 0 : 1, h.Saved.Meters.Count);
        Assert.Equal(!confirm, page.HasMeters);
    }

    [AvaloniaTheory]
    [InlineData("")]
    [InlineData("192.168.1")]
    [InlineData("my-meter.local")]
    public async Task An_address_that_isnt_one_is_refused_without_a_search(string address)
    {
        using var h = new SettingsHarness();
        var wifi = new MetersPageViewModel(h.Controller, h.Commands, h.Setup).Wifi;
        wifi.Address = address;
        Assert.False(wifi.CanAdd);
        await wifi.AddByIpCommand.ExecuteAsync(null);
        Assert.Equal("Type an address like 192.168.1.48.", wifi.AddressError);
        Assert.Empty(wifi.Found);
    }

    [AvaloniaFact]
    public async Task A_meter_found_at_its_address_is_listed_and_its_claim_can_be_cancelled()
    {
        using var h = new SettingsHarness();
        using var meter = new LoopbackHttp(path => path == "/json/info"
            ? """{"name":"BrineZo Desk","mac":"aabbccddee02","ver":"16.0.1","leds":{"count":""" + MeterLayout.Desk.LedCount + "}}" : null);
        var wifi = new MetersPageViewModel(h.Controller, h.Commands, h.Setup, tapWindow: TimeSpan.FromSeconds(5)).Wifi;
        wifi.Address = "127.0.0.1:" + meter.Port;
        var adding = wifi.AddByIpCommand.ExecuteAsync(null);
        for (var i = 0; i < 100 && wifi.Found.Count == 0; i++) await Task.Delay(20);
        var row = Assert.Single(wifi.Found);
        Assert.Equal("BrineZo Desk", row.Name);
        Assert.Equal(ClaimState.Waiting, row.State);
        Assert.Equal("", wifi.Address);
        row.CancelCommand.Execute(null);
        await adding;
        Assert.Equal(ClaimState.Idle, row.State);
        Assert.Empty(h.Saved.Meters);
    }
}
