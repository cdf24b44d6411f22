namespace BrineZo.Meters;

using BrineZo.Core.Wled;

/// <summary>
/// Discovers BrineZos over both transports. USB enumerates every serial port and probes
/// each with a real handshake — that also pins down <i>which</i> port leads to which meter,
/// which raw port enumeration can't. WiFi browses <c>_wled._tcp.local</c> and confirms each
/// hit the same way. A device found on both transports (WLED heartbeats with its mDNS IP) is
/// merged into one entry, USB-preferred for sending.
/// </summary>
public sealed class MeterScanner(
	IMdnsSource? mdns = null,
	IComPortSource? ports = null,
	Func<string, IMeterLink>? usbLink = null,
	Func<Uri, IMeterLink>? wifiLink = null,
	TimeSpan? probeTimeout = null)
{
	private readonly IMdnsSource? _mdns = mdns;
	private readonly IComPortSource? _ports = ports;
	/// <summary>
	/// One budget covers both transports: the USB wait for a connection and the default WiFi
	/// request timeout.
	/// </summary>
	private readonly TimeSpan _probeTimeout = probeTimeout ?? TimeSpan.FromSeconds(3);
	private readonly Func<string, IMeterLink> _usbLink = usbLink ?? (port => new UsbSerialLink(port));
	private readonly Func<Uri, IMeterLink>? _wifiLink = wifiLink;

	/// <summary>USB first, then WiFi, merged into one list.</summary>
	public async Task<IReadOnlyList<DiscoveredMeter>> ScanAsync(TimeSpan wifiScanTime, CancellationToken ct = default)
	{
		// The two scans run one after the other, so a full scan takes the slowest USB probe plus
		// the whole WiFi browse time.
		IReadOnlyList<DiscoveredMeter> usb = await ScanUsbAsync(ct);
		IReadOnlyList<DiscoveredMeter> wifi = await ScanWifiAsync(wifiScanTime, ct);
		return Merge(usb, wifi);
	}

	/// <summary>Every meter answering on a serial port. Concurrent: ~the slowest probe, not their sum.</summary>
	public async Task<IReadOnlyList<DiscoveredMeter>> ScanUsbAsync(CancellationToken ct = default)
	{
		if (_ports is null)
		{
			return [];
		}

		IEnumerable<Task<DiscoveredMeter?>> probes = _ports.CandidatePorts().Select(port => ProbeUsbAsync(port, ct));
		DiscoveredMeter?[] found = await Task.WhenAll(probes);
		return found.OfType<DiscoveredMeter>().ToList();
	}

	/// <summary>Serial ports whose probe deserves a retry. Empty when there's no USB anywhere.</summary>
	public IReadOnlyList<string> UsbCandidates()
		=> _ports?.CandidatePorts() ?? [];

	/// <summary>Probes a single port, for retrying just the ones that couldn't even be opened.</summary>
	public Task<DiscoveredMeter?> ProbePortAsync(string port, CancellationToken ct = default)
		=> ProbeUsbAsync(port, ct);

	/// <summary>All BrineZos on the local WiFi. Browsing for nothing costs <c>scanTime</c> — keep it short.</summary>
	public async Task<IReadOnlyList<DiscoveredMeter>> ScanWifiAsync(TimeSpan scanTime, CancellationToken ct = default)
	{
		if (_mdns is null)
		{
			return [];
		}

		IReadOnlyList<Uri> hits = await _mdns.BrowseAsync(scanTime, ct);
		// One host can be announced more than once during a browse, so duplicates collapse to a
		// single probe per URI.
		IEnumerable<Task<DiscoveredMeter?>> probes = hits.DistinctBy(u => u.AbsoluteUri)
			.Select(uri => ProbeWifiAsync(uri, ct));
		DiscoveredMeter?[] found = await Task.WhenAll(probes);
		return found.OfType<DiscoveredMeter>().ToList();
	}

	/// <summary>Same check for a typed address, for networks where multicast doesn't get through.</summary>
	public async Task<DiscoveredMeter?> ProbeAddressAsync(string text, CancellationToken ct = default)
		=> TryParseAddress(text, out Uri? uri) ? await ProbeWifiAsync(uri!, ct) : null;

	/// <summary>A bare IPv4 address or <c>ip:port</c> — anything else isn't one of ours.</summary>
	public static bool TryParseAddress(string text, out Uri? uri)
	{
		uri = null;
		string[] bits = text.Trim().Split(':');
		// Splitting on ':' turns any IPv6 text into three or more parts, which fails here. The
		// three-dot check rejects short forms like "10.1" that IPAddress.TryParse would still
		// accept as IPv4.
		if (bits.Length is < 1 or > 2
			|| !System.Net.IPAddress.TryParse(bits[0], out var ip)
			|| ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork
			|| bits[0].Count(c => c == '.') != 3)
		{
			return false;
		}

		int port = 80;
		if (bits.Length == 2 && (!int.TryParse(bits[1], out port) || port is < 1 or > 65535))
		{
			return false;
		}

		uri = new UriBuilder("http", bits[0], port).Uri;
		return true;
	}

	/// <summary>Same board, both transports → one entry carrying both addresses.</summary>
	internal static IReadOnlyList<DiscoveredMeter> Merge(
		IEnumerable<DiscoveredMeter> usb,
		IEnumerable<DiscoveredMeter> wifi)
	{
		Dictionary<string, DiscoveredMeter> byMac = new(StringComparer.OrdinalIgnoreCase);

		foreach (DiscoveredMeter meter in usb)
		{
			// If two ports report the same MAC, the last one wins and only that port is kept.
			byMac[meter.Mac] = meter;
		}

		foreach (DiscoveredMeter meter in wifi)
		{
			// A WiFi hit for a board already found on USB keeps the USB entry's info and port and
			// only adds the network address. A WiFi-only board is added as it is.
			byMac[meter.Mac] = byMac.TryGetValue(meter.Mac, out DiscoveredMeter? existing)
				? existing with { Address = meter.Address }
				: meter;
		}

		// Stable order, so the meter the user picked last is somewhere predictable on relaunch.
		return byMac.Values.OrderBy(m => m.Info.Name).ThenBy(m => m.Mac).ToList();
	}

	/// <summary>A link of the meter's preferred kind, from the factories this scanner was given.</summary>
	internal IMeterLink CreateLink(DiscoveredMeter meter) => meter.Port is { } port
		? _usbLink(port)
		: _wifiLink?.Invoke(meter.Address!) ?? new WifiLink(meter.Address!);

	private async Task<DiscoveredMeter?> ProbeWifiAsync(Uri uri, CancellationToken ct)
	{
		try
		{
			// An injected WiFi factory bypasses _probeTimeout entirely, so it must set its own
			// request timeout.
			IMeterLink link = _wifiLink?.Invoke(uri) ?? new WifiLink(uri, timeout: _probeTimeout);
			await using (link)
			{
				MeterInfo info = await link.GetInfoAsync(ct);
				// Merge keys on the MAC, so a device without one could never be matched across
				// transports and is dropped.
				return info.IsBrineZo && info.Mac.Length > 0
					? new DiscoveredMeter(info, uri, null) { Scanner = this }
					: null;
			}
		}
		catch (MeterLinkException)
		{
			return null;
		}
	}

	private async Task<DiscoveredMeter?> ProbeUsbAsync(string port, CancellationToken ct)
	{
		try
		{
			IMeterLink link = _usbLink(port);
			await using (link)
			{
				link.Start();
				using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
				timeout.CancelAfter(_probeTimeout);

				// Only this wait is bounded by _probeTimeout. The GetInfoAsync call below sees
				// only the caller's token and relies on the link's own timeout.
				while (!link.IsConnected)
				{
					await Task.Delay(50, timeout.Token);    // throws when the deadline passes
				}

				MeterInfo info = await link.GetInfoAsync(ct);
				return info.IsBrineZo && info.Mac.Length > 0
					? new DiscoveredMeter(info, null, port) { Scanner = this }
					: null;
			}
		}
		catch (Exception ex) when (ex is MeterLinkException or OperationCanceledException && !ct.IsCancellationRequested)
		{
			// No answer = not our meter (CH340 boards answer nothing on their control lines, and
			// everything else — Bluetooth ports, dock USB-serial ports like the H10P's — stays
			// silent). A deliberate ScanAsync cancellation still propagates; a timed-out probe does not.
			return null;
		}
	}
}
