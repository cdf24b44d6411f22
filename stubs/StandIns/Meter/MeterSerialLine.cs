// Part of the stand-in meter (MeterStandIn.cs): its USB serial line, reached over loopback TCP by
// the SerialPort stand-in (stubs/SerialPort). Written from the program's UsbSerialLink and
// ImprovClient (src/BrineZo.Meters).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace StandIns.Meter;

/// <summary>
/// The serial line: one JSON command per line in, <c>{"state","info"}</c> lines out (the answer to
/// <c>"v":true</c>, and a push after every change), and Improv Serial frames for Wi-Fi provisioning.
/// </summary>
/// <remarks>
/// A port is had by one program at a time: while one is connected the line stops listening, so a
/// second open is refused (the SerialPort stand-in's "access denied"). Running, the line is
/// announced as a file named after the port in the serial folder (<c>BM_SERIAL_DIR</c>, else
/// <c>brinezo-serial</c> in the temp folder) holding its TCP port and this process's id.
/// </remarks>
public sealed class MeterSerialLine : IAsyncDisposable
{
    private static readonly byte[] Header = "IMPROV"u8.ToArray();

    private readonly MeterDevice _device;
    private readonly string _file;
    private readonly CancellationTokenSource _stop = new();
    private TcpListener _listener;
    private Task? _loop;

    public MeterSerialLine(MeterDevice device, string com)
    {
        _device = device;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        var folder = Environment.GetEnvironmentVariable("BM_SERIAL_DIR") is { Length: > 0 } dir
            ? dir : Path.Combine(Path.GetTempPath(), "brinezo-serial");
        Directory.CreateDirectory(folder);
        _file = Path.Combine(folder, com);
    }

    public void Start()
    {
        _listener.Start();
        var port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        File.WriteAllText(_file, $"{port} {Environment.ProcessId}\n");
        _loop = Task.Run(() => RunAsync(port, _stop.Token));
    }

    public async ValueTask DisposeAsync()
    {
        File.Delete(_file);
        await _stop.CancelAsync();
        _listener.Stop();
        if (_loop is not null)
            await _loop.ContinueWith(_ => { });
    }

    /// <summary>Serves one connection at a time, not listening meanwhile.</summary>
    private async Task RunAsync(int port, CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            using var client = await _listener.AcceptTcpClientAsync(stop);
            _listener.Stop();
            try
            {
                await ServeAsync(client.GetStream(), stop);
            }
            catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
            client.Close();
            if (stop.IsCancellationRequested)
                return;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
        }
    }

    private async Task ServeAsync(NetworkStream stream, CancellationToken stop)
    {
        var outgoing = Channel.CreateUnbounded<byte[]>();
        void Push(JsonObject message) => outgoing.Writer.TryWrite(Line(message));
        _device.Changed += Push;
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(stop);
        var writer = Task.Run(async () =>
        {
            await foreach (var bytes in outgoing.Reader.ReadAllAsync(ended.Token))
                await stream.WriteAsync(bytes, ended.Token);
        }, ended.Token);
        try
        {
            var pending = new List<byte>();
            var buffer = new byte[4096];
            int read;
            while ((read = await stream.ReadAsync(buffer, stop)) > 0)
            {
                pending.AddRange(buffer.AsSpan(0, read));
                while (Take(pending, outgoing.Writer)) { }
            }
        }
        finally
        {
            _device.Changed -= Push;
            await ended.CancelAsync();
            await writer.ContinueWith(_ => { });
        }
    }

    /// <summary>Takes one Improv frame or one line off the front of what has arrived; false when it needs more.</summary>
    private bool Take(List<byte> pending, ChannelWriter<byte[]> output)
    {
        var headerSoFar = Math.Min(pending.Count, Header.Length);
        if (headerSoFar > 0 && pending.Take(headerSoFar).SequenceEqual(Header.Take(headerSoFar)))
        {
            if (pending.Count < 9 || pending.Count < 10 + pending[8])
                return false;
            var total = 10 + pending[8];
            var frame = pending.GetRange(0, total).ToArray();
            pending.RemoveRange(0, total < pending.Count && pending[total] == '\n' ? total + 1 : total);
            _ = ImprovAsync(frame, output);
            return true;
        }
        var end = pending.IndexOf((byte)'\n');
        if (end < 0)
            return false;
        var text = Encoding.UTF8.GetString(pending.GetRange(0, end).ToArray());
        pending.RemoveRange(0, end + 1);
        JsonObject? command = null;
        try
        {
            command = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
        }
        if (command is not null)
        {
            _device.Apply(command);
            if (command["v"] is JsonValue v && v.TryGetValue(out bool verbose) && verbose)
                output.TryWrite(Line(_device.Message()));
        }
        return true;
    }

    // --- Improv Serial: frame "IMPROV", version 1, type, length, data, checksum, newline --------

    private const byte TypeState = 1, TypeError = 2, TypeRpc = 3, TypeResult = 4;
    private const byte Authorized = 2, Provisioning = 3, Provisioned = 4;
    private const byte InvalidRpc = 1, UnknownRpc = 2, UnableToConnect = 3;

    /// <summary>Answers one frame: Wi-Fi settings (1), current state (2), device info (3), scan (4).</summary>
    private async Task ImprovAsync(byte[] frame, ChannelWriter<byte[]> output)
    {
        var data = frame[9..^1];
        if (frame[6] != 1 || frame[^1] != (byte)frame[..^1].Sum(b => b) || frame[7] != TypeRpc
            || data.Length < 2 || data.Length < 2 + data[1])
        {
            output.TryWrite(Frame(TypeError, [InvalidRpc]));
            return;
        }
        switch (data[0])
        {
            case 1:
                var ssid = Encoding.UTF8.GetString(data, 3, data[2]);
                var password = Encoding.UTF8.GetString(data, 4 + data[2], data[3 + data[2]]);
                output.TryWrite(Frame(TypeState, [Provisioning]));
                Console.WriteLine($"{_device.Options.Name}: joining \"{ssid}\" by Improv");
                // Joining a network takes the radio a moment.
                await Task.Delay(TimeSpan.FromMilliseconds(500));
                if (_device.JoinWifi(ssid, password))
                {
                    output.TryWrite(Frame(TypeState, [Provisioned]));
                    output.TryWrite(Result(1, _device.Url));
                }
                else
                {
                    output.TryWrite(Frame(TypeError, [UnableToConnect]));
                    output.TryWrite(Frame(TypeState, [Authorized]));
                }
                break;
            case 2:
                output.TryWrite(Frame(TypeState, [_device.OnWifi ? Provisioned : Authorized]));
                if (_device.OnWifi)
                    output.TryWrite(Result(2, _device.Url));
                break;
            case 3:
                output.TryWrite(Result(3, "WLED", (string)_device.Info()["ver"]!, "esp32", _device.Options.Name));
                break;
            case 4:
                if (_device.Options.Ssid is { } reachable)
                    output.TryWrite(Result(4, reachable, "-52", _device.Options.Password is null ? "NO" : "YES"));
                output.TryWrite(Result(4));
                break;
            default:
                output.TryWrite(Frame(TypeError, [UnknownRpc]));
                break;
        }
    }

    private static byte[] Result(byte command, params string[] strings)
    {
        List<byte> body = [];
        foreach (var text in strings)
            body.AddRange([(byte)Encoding.UTF8.GetByteCount(text), .. Encoding.UTF8.GetBytes(text)]);
        return Frame(TypeResult, [command, (byte)body.Count, .. body]);
    }

    private static byte[] Frame(byte type, byte[] data)
    {
        byte[] frame = [.. Header, 1, type, (byte)data.Length, .. data, 0, (byte)'\n'];
        frame[^2] = (byte)frame[..^2].Sum(b => b);
        return frame;
    }

    private static byte[] Line(JsonObject message) => Encoding.UTF8.GetBytes(message.ToJsonString() + "\n");
}
