/*
 * Finds meters on USB ports or over WiFi, either by probing one port or address or by browsing,
 * and builds a link to a meter it found.
 */
namespace BrineZo.Meters;

public interface IMeterLocator
{
    IReadOnlyList<string> UsbPorts();

    Task<DiscoveredMeter?> ProbeUsbAsync(string port, CancellationToken ct);

    Task<DiscoveredMeter?> ProbeWifiAsync(string ip, CancellationToken ct);

    Task<IReadOnlyList<DiscoveredMeter>> BrowseWifiAsync(CancellationToken ct);

    IMeterLink CreateLink(DiscoveredMeter meter);
}
