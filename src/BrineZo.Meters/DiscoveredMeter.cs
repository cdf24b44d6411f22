using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>
/// A meter that answered a probe: what it said about itself and where it answered. One found on
/// both transports carries both the address and the port.
/// </summary>
/// <param name="Info">The meter's own report.</param>
/// <param name="Address">Its Wi-Fi base address, when it answered there.</param>
/// <param name="Port">Its serial port, when it answered on USB.</param>
public sealed record DiscoveredMeter(MeterInfo Info, Uri? Address, string? Port)
{
    public string Mac => Info.Mac;

    /// <summary>USB when the meter has a port, since the cable outlasts any network.</summary>
    public LinkKind PreferredLink => Port is null ? LinkKind.Wifi : LinkKind.Usb;

    /// <summary>
    /// The scanner that found the meter. Its link factories build the link, so a scanner given other
    /// links hands the same kind to the hub.
    /// </summary>
    internal MeterScanner? Scanner { get; init; }

    /// <summary>A new link of the preferred kind; the caller starts and disposes it.</summary>
    public IMeterLink CreateLink() => Scanner?.CreateLink(this)
        ?? (Port is { } port ? new UsbSerialLink(port) : new WifiLink(Address!));
}
