// Stands in for System.IO.Ports.SerialPort (a Windows COM port) in the Linux configuration: a COMn
// name reaches the serial line of a running stand-in meter (stubs/StandIns, kind "meter") over
// 127.0.0.1 TCP. Only the members the code calls.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace System.IO.Ports;

/// <summary>
/// A serial port that is a stand-in meter's line. Each running meter announces its port as a file
/// named after it in the serial folder (<c>BM_SERIAL_DIR</c>, else <c>brinezo-serial</c> in the temp
/// folder), holding the line's TCP port and the meter's process id.
/// </summary>
internal sealed class SerialPort
{
    private readonly string _portName;
    private NetworkStream? _stream;

    /// <summary>The speed means nothing over TCP.</summary>
    public SerialPort(string portName, int baudRate) => _portName = portName;

    /// <summary>The open port's bytes; closing it closes the port.</summary>
    public Stream BaseStream => _stream ?? throw new InvalidOperationException("The port is closed.");

    /// <summary>Ports of running stand-in meters; a file left by a meter that has ended is skipped.</summary>
    public static string[] GetPortNames()
    {
        var folder = Folder();
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Where(f => Read(f) is not null).Select(Path.GetFileName).OfType<string>().Order().ToArray()
            : [];
    }

    /// <summary>
    /// Throws IOException for a port no running meter announces, and UnauthorizedAccessException
    /// for one another program holds, as Windows does. A port just let go of comes back within a
    /// moment, so a refusal is tried again for up to a second first.
    /// </summary>
    public void Open()
    {
        if (Read(Path.Combine(Folder(), _portName)) is not { } port)
            throw new IOException($"The port '{_portName}' does not exist.");
        for (var tries = 20; ; tries--)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                socket.Connect(IPAddress.Loopback, port);
                _stream = new NetworkStream(socket, ownsSocket: true);
                return;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionRefused)
            {
                socket.Dispose();
                if (tries == 0)
                    throw new UnauthorizedAccessException($"Access to the port '{_portName}' is denied.", e);
                Thread.Sleep(50);
            }
        }
    }

    private static string Folder() =>
        Environment.GetEnvironmentVariable("BM_SERIAL_DIR") is { Length: > 0 } dir ? dir : Path.Combine(Path.GetTempPath(), "brinezo-serial");

    /// <summary>The TCP port a meter's file names, when that meter still runs.</summary>
    private static int? Read(string file)
    {
        try
        {
            var parts = File.ReadAllText(file).Split(' ', StringSplitOptions.TrimEntries);
            using var meter = Process.GetProcessById(int.Parse(parts[1]));
            return meter.HasExited ? null : int.Parse(parts[0]);
        }
        catch (Exception e) when (e is IOException or FormatException or IndexOutOfRangeException or ArgumentException
            or InvalidOperationException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
