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
}
