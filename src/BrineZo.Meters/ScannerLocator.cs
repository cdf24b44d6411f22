namespace BrineZo.Meters;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BrineZo.Core;

/// <summary>
/// Production <see cref="IMeterLocator"/>: delegates to an existing <see cref="MeterScanner"/>.
/// </summary>
public sealed class ScannerLocator(
    MeterScanner scanner,
    TimeSpan? mdnsScanTime = null) : IMeterLocator
{
    /// <summary>
    /// Three seconds of mDNS browsing unless the caller sets another time.
    /// </summary>
    private readonly TimeSpan _scanTime = mdnsScanTime ?? TimeSpan.FromSeconds(3);

    public IReadOnlyList<string> UsbPorts() => scanner.UsbCandidates();

    public Task<DiscoveredMeter?> ProbeUsbAsync(string port, CancellationToken ct) =>
        scanner.ProbePortAsync(port, ct);

    public Task<DiscoveredMeter?> ProbeWifiAsync(string ip, CancellationToken ct) =>
        scanner.ProbeAddressAsync(ip, ct);

    /// <summary>
    /// The meters announced on the Wi-Fi, each merged with its USB port when it is also plugged in.
    /// </summary>
    public async Task<IReadOnlyList<DiscoveredMeter>> BrowseWifiAsync(CancellationToken ct) =>
        (await scanner.ScanAsync(_scanTime, ct)).Where(m => m.Address != null).ToList();

    /// <summary>
    /// The link comes from the meter found, so each transport builds its own kind.
    /// </summary>
    public IMeterLink CreateLink(DiscoveredMeter meter) => meter.CreateLink();
}
