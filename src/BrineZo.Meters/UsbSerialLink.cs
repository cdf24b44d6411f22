using System.IO.Ports;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>The meter over its USB serial line: the same WLED JSON API the Wi-Fi link speaks, one JSON object per line.</summary>
/// <remarks>
/// Each command goes out as a JSON object and a newline. One carrying <c>"v":true</c> is answered
/// with <c>{"state":{…},"info":{…}}</c>, and the meter pushes that same shape whenever its state
/// changes. Lines that aren't JSON objects (boot messages, Improv frames) are skipped. A loop opens
/// the port and opens it again when it closes or can't be had, waiting longer between tries as
/// WifiLink does.
/// </remarks>
public sealed class UsbSerialLink : IMeterLink
{
    /// <summary>How long the meter gets to write one preset to its flash before the next save arrives.</summary>
    public static readonly TimeSpan PresetSaveGap = TimeSpan.FromMilliseconds(500);

    /// <summary>WLED's serial speed.</summary>
    public const int BaudRate = 115200;

    private readonly string _port;
    private readonly Func<string, Stream> _openPort;
    private readonly TimeSpan _timeout;
    private readonly Func<int, TimeSpan> _backoff;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>One writer at a time; a request holds it until its answer arrives.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Stream? _stream;
    private TaskCompletionSource<JsonObject>? _reply;
    private Task? _loop;
    private volatile bool _connected;
    private int _disposed;

    /// <param name="port">The serial port name, e.g. COM3.</param>
    /// <param name="openPort">How the port is opened; the default is <see cref="OpenPort"/>.</param>
    /// <param name="timeout">How long a write or an answer may take; three seconds unless given.</param>
    /// <param name="backoff">The wait before the next try to open, by attempt since the last success.</param>
    public UsbSerialLink(string port, Func<string, Stream>? openPort = null, TimeSpan? timeout = null,
        Func<int, TimeSpan>? backoff = null)
    {
        _port = port;
        _openPort = openPort ?? OpenPort;
        _timeout = timeout ?? WifiLink.DefaultTimeout;
        _backoff = backoff ?? WifiLink.DefaultBackoff;
    }

    public bool IsConnected => _connected;

    public string? LastDisconnectReason { get; private set; }

    public event Action<MeterState>? StateChanged;

    public event Action<bool>? ConnectionChanged;

    /// <summary>Opens the serial port at WLED's speed. Throws when the port is busy or absent.</summary>
    public static Stream OpenPort(string port)
    {
        var serial = new SerialPort(port, BaudRate);
        serial.Open();
        return serial.BaseStream;
    }

    /// <summary>Starts the open/read loop. Idempotent; a busy or absent port only keeps <see cref="IsConnected"/> false.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    public async Task SendAsync(JsonObject command, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await WriteAsync(command, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SavePresetsAsync(JsonObject presets, CancellationToken cancellationToken = default)
    {
        foreach (var save in Commands.SavePresets(presets))
        {
            await SendAsync(save, cancellationToken);
            await Task.Delay(PresetSaveGap, cancellationToken);
        }
    }

    public async Task<MeterState> GetStateAsync(CancellationToken cancellationToken = default) =>
        MeterState.Parse(await RequestAsync(cancellationToken))
        ?? throw new MeterLinkException("The meter's state wasn't in the expected format.");

    public async Task<MeterInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        if ((await RequestAsync(cancellationToken))["info"] is not JsonObject info)
            throw new MeterLinkException("The meter's info wasn't in the expected format.");
        return MeterInfo.Parse(JsonSerializer.SerializeToElement(info));
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await _stop.CancelAsync();
        // Closing the port ends a read that doesn't watch the token.
        Interlocked.Exchange(ref _stream, null)?.Dispose();
        if (_loop is not null)
        {
            try
            {
                await _loop.WaitAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception e) when (e is OperationCanceledException or TimeoutException)
            {
            }
        }
        _stop.Dispose();
    }

    /// <summary>Asks for <c>{"state","info"}</c> and waits for the next such line.</summary>
    private async Task<JsonObject> RequestAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        var reply = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        Volatile.Write(ref _reply, reply);
        try
        {
            await WriteAsync(Commands.GetState(), ct);
            return await reply.Task.WaitAsync(_timeout, ct);
        }
        catch (TimeoutException)
        {
            throw new MeterLinkException("The meter didn't answer in time.");
        }
        finally
        {
            Volatile.Write(ref _reply, null);
            _gate.Release();
        }
    }

    /// <summary>Writes one line under the link's deadline. Assumes the caller holds _gate.</summary>
    private async Task WriteAsync(JsonObject command, CancellationToken ct)
    {
        var stream = Volatile.Read(ref _stream) ?? throw new MeterLinkException("The meter's USB port isn't open.");
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_timeout);
        try
        {
            await stream.WriteAsync(Encoding.UTF8.GetBytes(Commands.ToWire(command) + "\n"), deadline.Token);
            await stream.FlushAsync(deadline.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new MeterLinkException("The meter didn't take the command in time.");
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or UnauthorizedAccessException)
        {
            throw new MeterLinkException("The meter's USB port couldn't be written.", e);
        }
    }

    private async Task RunAsync(CancellationToken stop)
    {
        int attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var stream = _openPort(_port);
                Volatile.Write(ref _stream, stream);
                attempt = 0;
                SetConnected(true);
                await ReadAsync(stream, stop);
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested)
            {
            }
            catch (Exception e)
            {
                LastDisconnectReason = e.Message;
            }

            Interlocked.Exchange(ref _stream, null)?.Dispose();
            Volatile.Read(ref _reply)?.TrySetException(new MeterLinkException("The meter's USB port closed."));
            SetConnected(false);
            try
            {
                await Task.Delay(_backoff(attempt++), stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>Reads lines until the port closes; a line over <see cref="WifiLink.MaxMessageBytes"/> drops the connection.</summary>
    private async Task ReadAsync(Stream stream, CancellationToken stop)
    {
        var buffer = new byte[4096];
        using var line = new MemoryStream();
        int read;
        while ((read = await stream.ReadAsync(buffer, stop)) > 0)
        {
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n')
                {
                    line.WriteByte(buffer[i]);
                    continue;
                }
                OnLine(Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length));
                line.SetLength(0);
            }
            if (line.Length > WifiLink.MaxMessageBytes)
            {
                LastDisconnectReason = $"a message from the meter was too large (over {WifiLink.MaxMessageBytes / 1024} KB)";
                return;
            }
        }
        LastDisconnectReason = "the USB port closed";
    }

    private void OnLine(string text)
    {
        if (!text.TrimStart().StartsWith('{'))
            return;
        JsonObject? message;
        try
        {
            message = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return;
        }
        if (message is null)
            return;
        // An answer carries the info; it also reports the state, as a push does.
        if (message["info"] is JsonObject)
            Volatile.Read(ref _reply)?.TrySetResult(message);
        if (MeterState.Parse(message) is { } state)
            StateChanged?.Invoke(state);
    }

    private void SetConnected(bool connected)
    {
        if (_connected == connected)
            return;
        _connected = connected;
        ConnectionChanged?.Invoke(connected);
    }
}
