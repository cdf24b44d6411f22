using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>The meter over its WiFi control surface: the same <c>/json</c> the USB port speaks, on the Pico's own web server.</summary>
/// <remarks>
/// HTTP for commands and for the state's first waking, the state's WebSocket forever after, and
/// a reconnect loop underneath both: the meter is a toy on a desk and a power cycle is a normal
/// afternoon, not an event. When the meter is truly away the loop waits longer between tries.
/// </remarks>
public sealed class WifiLink : IMeterLink, IAsyncDisposable
{
    /// <summary>The longest message the meter is trusted to send, and the most a reply body may grow to.</summary>
    public const int MaxMessageBytes = 64 * 1024;

    /// <summary>How long one HTTP exchange may take on a LAN that answered the last one.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// The trailing slash matters: a relative path like "json/state" resolves under the base only
    /// when it ends in one, or it replaces the last segment.
    /// </summary>
    private readonly Uri _baseAddress;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;
    private readonly TimeSpan _timeout;
    /// <summary>
    /// Given the attempt count since the last successful connect, starting at zero; returns the
    /// wait before the next try.
    /// </summary>
    private readonly Func<int, TimeSpan> _backoff;
    private readonly TimeSpan _presetGap;

    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;
    /// <summary>
    /// Volatile because the reconnect loop writes it on a pool thread while callers read
    /// IsConnected from anywhere.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// Zero until the first dispose; Interlocked flips it to one so a second DisposeAsync returns
    /// at once.
    /// </summary>
    private int _disposed;

    /// <summary><paramref name="baseAddress"/> is the meter itself — scheme, address, and port; a trailing slash is added when it is missing.</summary>
    public WifiLink(
        Uri baseAddress,
        HttpClient? http = null,
        TimeSpan? timeout = null,
        Func<int, TimeSpan>? backoff = null,
        TimeSpan? presetSaveGap = null)
    {
        // Sent saves are spaced by this gap so each is stored before the next arrives.
        _presetGap = presetSaveGap ?? UsbSerialLink.PresetSaveGap;
        _baseAddress = baseAddress.AbsoluteUri.EndsWith('/') ? baseAddress : new Uri(baseAddress.AbsoluteUri + "/");
        _timeout = timeout ?? DefaultTimeout;
        _ownsHttp = http is null;
        // No client-wide timeout: every exchange carries its own deadline from RequestAsync, so
        // one shared limit would only cut the longer upload short.
        _http = http ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        _backoff = backoff ?? DefaultBackoff;
    }

    public Uri BaseAddress => _baseAddress;

    public bool IsConnected => _connected;

    /// <summary>Why the line last went down.</summary>
    public string? LastDisconnectReason { get; private set; }

    public event Action<MeterState>? StateChanged;

    /// <inheritdoc/>
    public event Action<bool>? ConnectionChanged;

    /// <summary>Doubling, capped: a meter that left the network is looked for every half minute, not every two seconds.</summary>
    public static TimeSpan DefaultBackoff(int attempt) =>
        TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Max(0, attempt))));

    /// <summary>Opens the state subscription. Idempotent. <see cref="IsConnected"/> turns true when it lands, which may be after this returns — or never, for a meter that is off.</summary>
    public void Start() => _loop ??= Task.Run(() => RunAsync(_stop.Token));

    public async Task SendAsync(JsonObject command, CancellationToken cancellationToken = default)
    {
        using var content = new StringContent(Commands.ToWire(command), Encoding.UTF8, "application/json");
        (await RequestAsync(ct => _http.PostAsync(new Uri(_baseAddress, "json/state"), content, ct), cancellationToken)).Dispose();
    }

    public async Task UploadPresetsAsync(JsonObject presets, CancellationToken cancellationToken = default)
    {
        using var form = new MultipartFormDataContent();
        var file = new StringContent(Commands.ToWire(presets), Encoding.UTF8, "application/json");

        // WLED hands the upload buffer to whatever endpoint the request finally matches; naming
        // presets.json is what makes the buffer presets.json's.
        form.Add(file, "data", "/presets.json");
        // Longer than the usual deadline because the meter writes the whole file before it
        // answers.
        (await RequestAsync(ct => _http.PostAsync(new Uri(_baseAddress, "upload"), form, ct), cancellationToken,
            timeout: TimeSpan.FromSeconds(15))).Dispose();
    }

    public async Task SavePresetsAsync(JsonObject presets, CancellationToken cancellationToken = default)
    {
        foreach (var save in Commands.SavePresets(presets))
        {
            await SendAsync(save, cancellationToken);
            // The gap also follows the last save, so a caller never sends into a save still in
            // progress.
            await Task.Delay(_presetGap, cancellationToken);
        }
    }

    public async Task<MeterState> GetStateAsync(CancellationToken cancellationToken = default) =>
        MeterState.Parse(await GetJsonAsync("json/state", cancellationToken))
        ?? throw new MeterLinkException("The meter's state wasn't in the expected format.");

    public async Task<MeterInfo> GetInfoAsync(CancellationToken cancellationToken = default)
    {
        string text = await GetTextAsync("json/info", cancellationToken);
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            return MeterInfo.Parse(document.RootElement);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new MeterLinkException("The meter's info wasn't in the expected format.", e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        await _stop.CancelAsync();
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

        if (_ownsHttp)
            _http.Dispose();
        _stop.Dispose();
    }

    // --- HTTP ------------------------------------------------------------------------

    internal async Task<JsonNode> GetJsonAsync(string path, CancellationToken ct)
    {
        string text = await GetTextAsync(path, ct);
        try
        {
            return JsonNode.Parse(text)!;
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new MeterLinkException("The meter's reply wasn't JSON.", e);
        }
    }

    private async Task<string> GetTextAsync(string path, CancellationToken ct)
    {
        string? text = null;
        using HttpResponseMessage reply = await RequestAsync(async c =>
        {
            // The body is streamed and bounded in here, while c — the exchange's own deadline —
            // still covers it: ResponseHeadersRead hands the socket back when the headers land,
            // so a meter that keeps sending finds this bounded reader, not an allocator it exhausts.
            var response = await _http.GetAsync(new Uri(_baseAddress, path), HttpCompletionOption.ResponseHeadersRead, c);
            try
            {
                if (response.IsSuccessStatusCode)
                    text = await ReadLimitedAsync(response.Content, c);
                return response;
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }, ct);
        // Non-null here: RequestAsync throws on any non-success status, and success always filled
        // text first.
        return text!;
    }

    /// <summary>Reads at most <see cref="MaxMessageBytes"/>, declared or not: the length is checked first, then counted as it arrives.</summary>
    /// <exception cref="MeterLinkException">Over the cap, or a read the meter couldn't finish.</exception>
    private static async Task<string> ReadLimitedAsync(HttpContent content, CancellationToken ct)
    {
        // A chunked reply declares no Content-Length, so the declared length alone is no bound.
        if (content.Headers.ContentLength > MaxMessageBytes)
            throw new MeterLinkException("The meter's reply was too large.");
        try
        {
            await using Stream stream = await content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();
            var chunk = new byte[8192];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // Counted before the write, so the buffer never holds more than the cap: 65,536
                // bytes pass, one more throws.
                if (buffer.Length + read > MaxMessageBytes)
                    throw new MeterLinkException("The meter's reply was too large.");
                buffer.Write(chunk, 0, read);
            }

            // GetBuffer avoids a copy but may be longer than the data, so only the written length
            // is decoded.
            return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
        }
        catch (System.IO.IOException e)
        {
            throw new MeterLinkException("The meter couldn't be reached.", e);
        }
    }

    /// <summary>One exchange under the link's deadline, with every way it can fail turned into MeterLinkException.</summary>
    private async Task<HttpResponseMessage> RequestAsync(
        Func<CancellationToken, Task<HttpResponseMessage>> send,
        CancellationToken ct,
        TimeSpan? timeout = null)
    {
        try
        {
            // Linked to the caller's token so either the deadline or the caller can end the
            // exchange.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(timeout ?? _timeout);
            HttpResponseMessage reply = await send(deadline.Token);
            if (!reply.IsSuccessStatusCode)
            {
                reply.Dispose();
                throw new MeterLinkException($"The meter answered {(int)reply.StatusCode}.");
            }

            return reply;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new MeterLinkException("The meter didn't answer in time.");
        }
        catch (HttpRequestException e)
        {
            throw new MeterLinkException("The meter couldn't be reached.", e);
        }
    }

    // --- WebSocket -------------------------------------------------------------------

    private async Task RunAsync(CancellationToken stop)
    {
        int attempt = 0;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                using var socket = new ClientWebSocket();

                // Keepalives are what notice the dead socket a yanked cable leaves behind:
                // without them a disconnect is found when a write fails, which may be never.
                socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);
                socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(5);

                using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop))
                {
                    connect.CancelAfter(_timeout);
                    // Same host and port as HTTP, switched to the ws scheme with path /ws.
                    await socket.ConnectAsync(new UriBuilder(_baseAddress) { Scheme = "ws", Path = "/ws" }.Uri, connect.Token);
                }

                // Reset only once connected, so a meter that comes back is retried from the short
                // waits again.
                attempt = 0;
                SetConnected(true);
                await ReceiveAsync(socket, stop);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or HttpRequestException or IOException)
            {
                // A timeout's own message says little, so it is named plainly; otherwise the inner
                // exception usually carries the socket error.
                LastDisconnectReason = e is OperationCanceledException ? "timed out" : e.InnerException?.Message ?? e.Message;
            }
            catch (Exception e)
            {
                LastDisconnectReason = e.Message;
            }

            // Reported once per outage: SetConnected raises ConnectionChanged only on a real
            // change.
            SetConnected(false);
            if (stop.IsCancellationRequested)
                break;
            try
            {
                // Attempt 0 waits 1 s, then 2, 4, 8, 16, and 30 s from the sixth try on.
                await Task.Delay(_backoff(attempt++), stop);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, CancellationToken stop)
    {
        // Reused across frames; each message gathers its fragments in a fresh stream.
        var buffer = new byte[8192];
        while (socket.State == WebSocketState.Open && !stop.IsCancellationRequested)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    LastDisconnectReason = $"closed by the meter ({result.CloseStatus}, {result.CloseStatusDescription ?? "no reason"})";
                    return;
                }

                // The cap applies to the whole message across fragments, not per frame; exceeding
                // it drops the connection and RunAsync reconnects.
                if (message.Length + result.Count > MaxMessageBytes)
                {
                    LastDisconnectReason = $"a message from the meter was too large (over {MaxMessageBytes / 1024} KB)";
                    return;
                }

                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            try
            {
                // A frame that parses but isn't a state gives null and is skipped without an
                // event.
                if (MeterState.Parse(JsonNode.Parse(message.ToArray())) is { } state)
                    StateChanged?.Invoke(state);
            }
            catch (System.Text.Json.JsonException)
            {
                // One malformed frame is not a broken line: the frame is dropped and the
                // connection stays up.
            }
        }
    }

    private void SetConnected(bool connected)
    {
        // Only a change raises the event, so repeated failures while offline stay silent.
        if (_connected == connected)
            return;
        _connected = connected;
        ConnectionChanged?.Invoke(connected);
    }
}
