using System.IO.Ports;
using System.Text;

namespace BrineZo.Meters;

/// <summary>A Wi–Fi network reported by a device during an Improv scan.</summary>
public sealed record ImprovNetwork(string Ssid, int Rssi, bool Secured);

/// <summary>The device's own identification, as reported over Improv.</summary>
public sealed record ImprovDeviceInfo(string Firmware, string FirmwareVersion, string HardwareChip, string DeviceName);

/// <summary>The outcome of handing a Wi–Fi credential pair to an Improv device.</summary>
/// <param name="Provisioned">True if the device joined the network. The address it reports
/// can still be empty — it can be yet to learn one.</param>
/// <param name="NextUrl">Where its own page continues, if it reported one.</param>
public sealed record ProvisionResult(bool Provisioned, Uri? NextUrl, ImprovFailure? Failure = null);

/// <summary>
/// Client for the Improv <em>Serial</em> wire protocol (the "Improv via Serial" standard).
/// It runs over any stream: a serial port, or equally a TCP socket, should someone put one
/// between us and the device.
/// </summary>
public sealed class ImprovClient
{
    private static readonly byte[] Header = "IMPROV"u8.ToArray();

    /// <summary>How long a device has to answer a query. Answering needs the device only to
    /// pull a packet off its wire and push one back — no network involved — so a few seconds
    /// is far more than it needs.</summary>
    public static readonly TimeSpan DefaultAnswerTime = TimeSpan.FromSeconds(3);

    /// <summary>How long a device gets to join Wi–Fi and report where it sits on it.</summary>
    public static readonly TimeSpan DefaultConnectTime = TimeSpan.FromSeconds(30);

    private const byte TypeCurrentState = 0x01;
    private const byte TypeErrorState = 0x02;
    private const byte TypeRpcCommand = 0x03;
    private const byte TypeRpcResult = 0x04;

    private const byte CmdWifiSettings = 0x01;
    private const byte CmdCurrentState = 0x02;
    private const byte CmdDeviceInfo = 0x03;
    private const byte CmdScan = 0x04;

    private readonly Stream _stream;
    private readonly List<byte> _pending = [];
    private ImprovState? _state;

    public ImprovClient(Stream stream) => _stream = stream;

    /// <summary>
    /// Asks the device how it identifies itself. <c>null</c> means it answered but said
    /// nothing about it — some devices do not implement every command.
    /// </summary>
    public async Task<ImprovDeviceInfo?> GetDeviceInfoAsync(CancellationToken ct = default)
    {
        await SendRpcAsync(CmdDeviceInfo, [], ct);
        var strings = await ReadResultAsync(CmdDeviceInfo, DefaultAnswerTime, ct);
        // An answer with fewer than four strings is treated like no answer.
        return strings?.Count >= 4 ? new ImprovDeviceInfo(strings[0], strings[1], strings[2], strings[3]) : null;
    }

    /// <summary>The device's current state, or <c>null</c> if it did not answer.</summary>
    public async Task<ImprovState?> GetStateAsync(CancellationToken ct = default)
    {
        await SendRpcAsync(CmdCurrentState, [], ct);
        // The deadline covers every packet read, not each one separately.
        var end = DateTime.UtcNow + DefaultAnswerTime;
        while (DateTime.UtcNow < end)
        {
            var packet = await ReadPacketAsync(end - DateTime.UtcNow, ct);
            if (packet is null) break;
            // The state arrives as its own packet.
            if (packet.Value.type == TypeCurrentState && packet.Value.data.Length > 0) return _state;
        }
        return null;
    }

    /// <summary>
    /// Lists the networks the device can see, each once, strongest first. Scanning takes a few
    /// seconds on the device's radio, hence the longer wait here. <c>null</c> means the device
    /// could not scan.
    /// </summary>
    public async Task<IReadOnlyList<ImprovNetwork>?> ScanAsync(CancellationToken ct = default)
    {
        await SendRpcAsync(CmdScan, [], ct);
        var networks = new List<ImprovNetwork>();
        var end = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (DateTime.UtcNow < end)
        {
            var packet = await ReadPacketAsync(end - DateTime.UtcNow, ct);
            // If the device goes silent before sending anything, the result is null. Networks
            // already collected are returned.
            if (packet is null) return networks.Count > 0 ? SortByStrength(networks) : null;
            if (packet.Value.type == TypeErrorState && packet.Value.data.Length > 0 &&
                packet.Value.data[0] is (byte)ImprovError.InvalidRpc or (byte)ImprovError.UnknownRpc)
                return null; // this device will not scan
            if (packet.Value.type != TypeRpcResult || packet.Value.data.Length < 2 || packet.Value.data[0] != CmdScan)
                continue;

            var strings = ParseStrings(packet.Value.data);
            // An empty result marks the end of the list.
            if (strings.Count == 0) return SortByStrength(networks); // an empty answer ends the scan
            // Entries with fewer than three strings or a non-numeric signal are dropped. Security
            // is true only for "YES", in any case.
            if (strings.Count >= 3 && int.TryParse(strings[1], out var rssi))
                networks.Add(new ImprovNetwork(strings[0], rssi, strings[2].Equals("YES", StringComparison.OrdinalIgnoreCase)));
        }
        return SortByStrength(networks);
    }

    /// <summary>
    /// Hands the device a network and a password over the link. Whether the device then
    /// joins and reports a working address is a matter of luck: some firmwares never say where
    /// they ended up, in which case <see cref="ProvisionResult.NextUrl"/> is empty even though
    /// <see cref="ProvisionResult.Provisioned"/> is true. Discovery has to take it from there.
    /// </summary>
    public async Task<ProvisionResult> ProvisionAsync(string ssid, string password, TimeSpan? timeout = null,
        IProgress<ImprovState>? progress = null, CancellationToken ct = default)
    {
        var ssidBytes = Encoding.UTF8.GetBytes(ssid);
        var passwordBytes = Encoding.UTF8.GetBytes(password);
        // The limits count UTF-8 bytes, not characters. The network name must be 1 to 32 bytes and
        // the password at most 63. An empty password is allowed.
        if (ssidBytes.Length is < 1 or > 32 || passwordBytes.Length > 63)
            return new ProvisionResult(false, null, ImprovFailure.InvalidInput);

        // The payload is a length-prefixed network name followed by a length-prefixed password.
        await SendRpcAsync(CmdWifiSettings, [(byte)ssidBytes.Length, .. ssidBytes, (byte)passwordBytes.Length, .. passwordBytes], ct);

        ImprovFailure? failure = null;
        var end = DateTime.UtcNow + (timeout ?? DefaultConnectTime);
        while (DateTime.UtcNow < end)
        {
            var packet = await ReadPacketAsync(end - DateTime.UtcNow, ct);
            if (packet is null) break;
            switch (packet.Value.type)
            {
                case TypeCurrentState:
                    if (packet.Value.data.Length > 0)
                    {
                        _state = (ImprovState)packet.Value.data[0];
                        progress?.Report(_state.Value);
                        // When authorization is required, that is remembered as the failure, but
                        // the loop keeps waiting in case the device is authorized before the
                        // deadline.
                        if (_state == ImprovState.AuthorizationRequired) failure = ImprovFailure.NotAuthorized;
                    }
                    break;

                case TypeErrorState:
                    // An error packet whose code is None does not end the wait.
                    if (packet.Value.data.Length > 0 && packet.Value.data[0] != (byte)ImprovError.None)
                        return new ProvisionResult(false, null, packet.Value.data[0] switch
                        {
                            (byte)ImprovError.UnableToConnect => ImprovFailure.UnableToConnect,
                            (byte)ImprovError.NotAuthorized => ImprovFailure.NotAuthorized,
                            _ => ImprovFailure.Rejected,
                        });
                    break;

                case TypeRpcResult:
                    if (packet.Value.data.Length >= 2 && packet.Value.data[0] == CmdWifiSettings)
                    {
                        var strings = ParseStrings(packet.Value.data);
                        // Only the first string starting with "http" is taken as the address. If
                        // none parses as an absolute URI, the result is still provisioned, with no
                        // URL.
                        var first = strings.FirstOrDefault(s => s.StartsWith("http", StringComparison.OrdinalIgnoreCase));
                        return new ProvisionResult(true, Uri.TryCreate(first, UriKind.Absolute, out var uri) ? uri : null);
                    }
                    break;
            }
        }
        // If the time runs out without a result, the failure is NoAnswer unless an authorization
        // request was seen.
        return new ProvisionResult(false, null, failure ?? ImprovFailure.NoAnswer);
    }

    /// <summary>
    /// Wraps a command or result in the Improv serial framing: the header, a version,
    /// the type, a length, the data, a checksum that is simply the sum of all of it, and a
    /// closing newline.
    /// </summary>
    public static byte[] BuildPacket(byte type, byte[] data)
    {
        // The packet is six header bytes, then version, type and length, then the data, then
        // checksum and newline. Five data bytes make a 16-byte packet.
        var packet = new byte[Header.Length + 1 + 1 + 1 + data.Length + 1 + 1];
        Header.CopyTo(packet, 0);
        packet[6] = 1;
        packet[7] = type;
        packet[8] = (byte)data.Length;
        data.CopyTo(packet, 9);
        // The checksum is the low byte of the sum of every byte before it, header included. A sum
        // of 300 is stored as 44.
        packet[^2] = (byte)packet[..^2].Sum(b => b);
        packet[^1] = 0x0A;
        return packet;
    }

    private async Task SendRpcAsync(byte command, byte[] payload, CancellationToken ct)
    {
        var rpc = new byte[2 + payload.Length];
        rpc[0] = command;
        rpc[1] = (byte)payload.Length;
        payload.CopyTo(rpc, 2);
        await _stream.WriteAsync(BuildPacket(TypeRpcCommand, rpc), ct);
        // Flushing pushes the command out before waiting for the answer.
        await _stream.FlushAsync(ct);
    }

    /// <summary>Waits for the result of one command. The device can answer with the current
    /// state in between, so a packet that is not the result just moves the clock on.</summary>
    private async Task<IReadOnlyList<string>?> ReadResultAsync(byte command, TimeSpan within, CancellationToken ct)
    {
        var end = DateTime.UtcNow + within;
        while (DateTime.UtcNow < end)
        {
            var packet = await ReadPacketAsync(end - DateTime.UtcNow, ct);
            if (packet is null) return null;
            if (packet.Value.type == TypeRpcResult && packet.Value.data.Length >= 2 &&
                packet.Value.data[0] == command)
                return ParseStrings(packet.Value.data);
        }
        return null;
    }

    /// <summary>An RPC result's data: the command echoed, its length, then its strings, each
    /// itself carrying a single-byte length.</summary>
    private static List<string> ParseStrings(byte[] data)
    {
        List<string> strings = [];
        // Parsing starts at index 2, after the echoed command and its length byte.
        for (int i = 2; i < data.Length;)
        {
            var length = data[i];
            // A string whose length runs past the data ends parsing. Strings read before it are
            // kept.
            if (i + 1 + length > data.Length) break;
            strings.Add(Encoding.UTF8.GetString(data, i + 1, length));
            i += 1 + length;
        }
        return strings;
    }

    /// <summary>
    /// The next packet, framed and checksummed. Bytes that are not part of one are set aside
    /// rather than discarded, since the header may only have half arrived. A packet whose
    /// checksum does not match is skipped.
    /// </summary>
    private async Task<(byte type, byte[] data)?> ReadPacketAsync(TimeSpan within, CancellationToken ct)
    {
        // A deadline that has already passed returns without touching the stream.
        if (within <= TimeSpan.Zero) return null;
        // The linked source lets the per-read deadline and the caller's token cancel the same
        // read.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(within);
        var buffer = new byte[512];
        try
        {
            while (true)
            {
                if (TryTakePacket() is { } packet) return packet;
                var read = await _stream.ReadAsync(buffer, timeout.Token);
                if (read == 0) return null;
                // The read bytes are copied because the buffer is reused on the next read.
                _pending.AddRange(buffer.AsSpan(0, read).ToArray());
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }

    private (byte type, byte[] data)? TryTakePacket()
    {
        while (true)
        {
            var start = IndexOfHeader();
            if (start < 0)
            {
                // Keep just enough to recognise a header that is still arriving.
                if (_pending.Count > Header.Length) _pending.RemoveRange(0, _pending.Count - (Header.Length - 1));
                return null;
            }
            _pending.RemoveRange(0, start);

            // A header followed by the wrong version or an unknown type is not a real packet.
            // Dropping one byte lets the search find the next header. These checks run as soon as
            // the bytes exist, before the whole packet has arrived.
            if (_pending.Count > 6 && _pending[6] != 1 || _pending.Count > 7 && _pending[7] is < TypeCurrentState or > TypeRpcResult)
            {
                _pending.RemoveRange(0, 1); // a header that is not a packet
                continue;
            }
            if (_pending.Count < 9) return null;

            var length = _pending[8];
            // The total is nine framing bytes, the data, and one checksum byte. A length of 4
            // needs 14 buffered bytes. The newline is not required here and is skipped during the
            // next header search.
            var total = 9 + length + 1;
            if (_pending.Count < total) return null;

            var sum = (byte)_pending.Take(total - 1).Sum(b => b);
            if (_pending[6] == 1 && sum == _pending[total - 1])
            {
                var packet = (type: _pending[7], data: _pending.GetRange(9, length).ToArray());
                _pending.RemoveRange(0, total);
                // Every packet read passes through here, so the remembered state also follows
                // state packets that arrive while waiting for something else. GetStateAsync
                // depends on this.
                if (packet.type == TypeCurrentState && packet.data.Length > 0) _state = (ImprovState)packet.data[0];
                return packet;
            }
            // On a checksum mismatch only the first byte is dropped, because a real packet may
            // start inside the rejected span.
            _pending.RemoveRange(0, 1);
        }
    }

    private int IndexOfHeader()
    {
        for (var i = 0; i + Header.Length <= _pending.Count; i++)
        {
            var match = true;
            for (var j = 0; j < Header.Length && match; j++) match = _pending[i + j] == Header[j];
            if (match) return i;
        }
        return -1;
    }

    /// <summary>Each network once, by its first report, strongest signal first.</summary>
    internal static IReadOnlyList<ImprovNetwork> SortByStrength(List<ImprovNetwork> list) =>
        list.DistinctBy(n => n.Ssid).OrderByDescending(n => n.Rssi).ToList();
}
