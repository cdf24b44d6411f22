namespace BrineZo.Meters;

/// <summary>
/// Gives a blank meter its first network by talking Improv Serial over its USB port.
/// </summary>
public sealed class WifiSetup
{
    private readonly Func<string, Stream> _openPort;
    /// <summary>
    /// Kept nullable so a null falls back to the provisioning default rather than zero.
    /// </summary>
    private readonly TimeSpan? _timeout;

    /// <param name="openPort">How the COM port is opened; the default is <see cref="UsbSerialLink.OpenPort"/>.</param>
    /// <param name="timeout">The longest the meter may stay silent while it provisions; null leaves the default.</param>
    public WifiSetup(Func<string, Stream>? openPort = null, TimeSpan? timeout = null)
    {
        _timeout = timeout;
        // The factory gets the COM port name and returns an open stream.
        _openPort = openPort ?? UsbSerialLink.OpenPort;
    }

    /// <summary>
    /// Hands the meter on <paramref name="port"/> a network over Improv and waits for it to join.
    /// The port must be free: the hub lets go of it while this runs. Address is where the meter
    /// said it now sits, as <c>ip</c> or <c>ip:port</c>, when it said.
    /// </summary>
    public async Task<WifiSetupResult> ProvisionAsync(string port, string ssid, string password, CancellationToken ct = default)
    {
        Stream stream;
        try
        {
            stream = _openPort(port);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            return new WifiSetupResult(WifiSetupOutcome.PortBusy);
        }

        await using (stream)
        {
            var result = await new ImprovClient(stream).ProvisionAsync(ssid, password, _timeout, ct: ct);
            if (result.Provisioned)
                return new WifiSetupResult(WifiSetupOutcome.Connected, result.NextUrl is { } url ? MeterHub.AddressText(url) : null);
            return new WifiSetupResult(result.Failure switch
            {
                ImprovFailure.NoAnswer => WifiSetupOutcome.NoAnswer,
                ImprovFailure.InvalidInput => WifiSetupOutcome.InvalidInput,
                _ => WifiSetupOutcome.CouldNotConnect,
            });
        }
    }
}
