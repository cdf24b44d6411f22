using System.IO.Ports;

namespace BrineZo.Meters;

/// <summary>Every serial port the system lists; the probe tells which of them has a meter.</summary>
public sealed class WindowsComPortSource : IComPortSource
{
    public IReadOnlyList<string> CandidatePorts() => SerialPort.GetPortNames();
}
