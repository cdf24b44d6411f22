using BrineZo.Sources.Windows;

namespace BrineZo.Tests.Windows;

/// <summary>The wizard's nearby networks, through wlanapi (the C stand-in built beside the tests).</summary>
[Collection(StandInCollection.Name)]
public sealed class WlanNearbyNetworksTests : StandInTest
{
    [Fact]
    public async Task Networks_merge_per_SSID_connected_first_then_24GHz_by_signal()
    {
        File.WriteAllText(WlanFile, """
            {"interfaces": [
              {"networks": [
                {"ssid": "Home5G", "signal": 40, "secured": true, "connected": true, "mhz": [5180]},
                {"ssid": "Office", "signal": 95, "secured": true, "mhz": [5500]},
                {"ssid": "Cafe", "signal": 60, "secured": false, "mhz": [2412]},
                {"ssid": "Lobby", "signal": 70, "secured": false, "mhz": []},
                {"ssid": "", "signal": 99, "mhz": [2437]}]},
              {"networks": [
                {"ssid": "Cafe", "signal": 85, "secured": true, "mhz": [5200]}]}]}
            """);

        var result = await new WlanNearbyNetworks().ListAsync();

        Assert.False(result.Denied);
        Assert.Equal(
        [
            new NearbyNetwork("Home5G", 40, Connected: true, Secured: true, Has24GHz: false),
            new NearbyNetwork("Cafe", 85, false, true, true),
            new NearbyNetwork("Lobby", 70, false, false, true),
            new NearbyNetwork("Office", 95, false, true, false),
        ], result.Networks);
    }

    [Theory]
    [InlineData("""{"interfaces": [{"denied": true}]}""", true, 0)]
    [InlineData("""{"interfaces": [{"denied": true}, {"networks": [{"ssid": "Cafe", "mhz": [2412]}]}]}""", false, 1)]
    [InlineData(null, false, 0)] // no WLAN service
    public async Task Denied_only_when_no_interface_gave_anything(string? wlan, bool denied, int count)
    {
        if (wlan is not null) File.WriteAllText(WlanFile, wlan);

        var result = await new WlanNearbyNetworks().ListAsync();

        Assert.Equal(denied, result.Denied);
        Assert.Equal(count, result.Networks.Count);
    }
}
