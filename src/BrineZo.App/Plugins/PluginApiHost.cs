using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrineZo.Core;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using Microsoft.Extensions.Logging;
using Outcome = BrineZo.App.Plugins.PluginService.Outcome;

namespace BrineZo.App.Plugins;

/// <summary>
/// The plugin API's listener: HTTP/1.1 and WebSocket on 127.0.0.1 only, one request per connection.
/// The routes are in the README's "Plugin API" section; this class only moves bytes and hands each
/// request to <see cref="PluginService"/>.
/// </summary>
/// <remarks>
/// A TcpListener rather than HttpListener: on Windows HttpListener lets a user without admin rights
/// listen only under "localhost", and plugins address 127.0.0.1. A TcpListener also knows the
/// peer's port, which is how <see cref="RequestingProgram"/> finds the program that asked.
/// </remarks>
public sealed class PluginApiHost : IAsyncDisposable
{
    public const int MaxHeadBytes = 8 * 1024;
    public const int MaxBodyBytes = 64 * 1024;

    /// <summary>How long a client may take to send its whole request when nobody says otherwise.</summary>
    public static readonly TimeSpan DefaultBodyReadDeadline = TimeSpan.FromSeconds(10);

    private const string Base = "/v1/";
    private const string Registrations = "registrations";

    private readonly PluginService _service;
    private readonly ILogger _log;
    private readonly TimeSpan _deadline;
    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<Task> _serving = [];
    private Task? _accepting;

    public PluginApiHost(PluginService service, int port, ILogger log, TimeSpan? bodyReadDeadline)
    {
        _service = service;
        _log = log;
        Port = port;
        _deadline = bodyReadDeadline ?? DefaultBodyReadDeadline;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port { get; }

    public IReadOnlyList<string> Prefixes => _accepting is null ? [] : [$"http://127.0.0.1:{Port}{Base}"];

    public PluginApiStatus Start()
    {
        try
        {
            _listener.Start();
        }
        // Windows answers "access denied" for a port another program holds exclusively or the
        // system has reserved: either way another port is the cure.
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.AddressAlreadyInUse or SocketError.AccessDenied)
        {
            return PluginApiStatus.PortInUse;
        }
        catch (SocketException ex)
        {
            _log.LogWarning("Plugin API listener on port {Port} failed: {Error}", Port, ex.SocketErrorCode);
            return PluginApiStatus.Failed;
        }
        _accepting = AcceptLoopAsync(_stop.Token);
        return PluginApiStatus.Listening;
    }

    public async ValueTask DisposeAsync()
    {
        await _stop.CancelAsync();
        _listener.Stop();
        if (_accepting is not null) await _accepting;
        Task[] serving;
        lock (_serving) serving = [.. _serving];
        await Task.WhenAll(serving);
        _stop.Dispose();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(ct); }
            catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException) { break; }
            catch (SocketException ex) { _log.LogDebug("Plugin API accept: {Error}", ex.SocketErrorCode); continue; }
            var serving = ServeAsync(client, ct);
            lock (_serving) _serving.Add(serving);
            _ = serving.ContinueWith(t => { lock (_serving) _serving.Remove(t); }, TaskScheduler.Default);
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var peer = (IPEndPoint)client.Client.RemoteEndPoint!;
            (Request? request, Outcome? problem) read;
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                deadline.CancelAfter(_deadline);
                try { read = await ReadAsync(stream, deadline.Token); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    read = (null, Outcome.Error(408, "timeout", "The request took too long to arrive."));
                }
            }
            if (read.request is { } request && request.Headers.GetValueOrDefault("upgrade")?.Equals("websocket", StringComparison.OrdinalIgnoreCase) == true)
                await SocketAsync(stream, request, ct);
            else
                await WriteAsync(stream, read.problem ?? await RouteAsync(read.request!, peer), ct);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            _log.LogDebug("Plugin API connection ended: {Error}", ex.GetType().Name);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Plugin API request failed");
        }
    }

    private sealed record Request(string Method, string Path, Dictionary<string, string> Headers, byte[] Body);

    /// <summary>The request line, the headers and a body of Content-Length bytes or chunked.</summary>
    private static async Task<(Request?, Outcome?)> ReadAsync(NetworkStream stream, CancellationToken ct)
    {
        var buffer = new byte[MaxHeadBytes];
        int filled = 0, end;
        while ((end = buffer.AsSpan(0, filled).IndexOf("\r\n\r\n"u8)) < 0)
        {
            if (filled == buffer.Length) return (null, Outcome.Error(431, "too_large", "The request's headers are too long."));
            var read = await stream.ReadAsync(buffer.AsMemory(filled), ct);
            if (read == 0) throw new IOException("The client closed the connection.");
            filled += read;
        }
        var lines = Encoding.Latin1.GetString(buffer, 0, end).Split("\r\n");
        var first = lines[0].Split(' ');
        if (first.Length != 3 || !first[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return (null, Outcome.Error(400, "bad_request", "Not an HTTP/1.1 request."));
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }
        var chunked = headers.GetValueOrDefault("transfer-encoding")?.Equals("chunked", StringComparison.OrdinalIgnoreCase) == true;
        if (headers.ContainsKey("transfer-encoding") && !chunked)
            return (null, Outcome.Error(400, "bad_request", "Send the body with a Content-Length or chunked."));
        var length = 0;
        if (headers.TryGetValue("content-length", out var text) && (!int.TryParse(text, out length) || length < 0))
            return (null, Outcome.Error(400, "bad_request", "Content-Length isn't a number."));
        if (length > MaxBodyBytes) return (null, Outcome.Error(413, "too_large", "The body is over 64 KB."));

        var raw = new MemoryStream();
        raw.Write(buffer, end + 4, filled - end - 4);
        // curl, for one, holds a larger body back until it hears this (or a second passes).
        if ((chunked || raw.Length < length) && headers.GetValueOrDefault("expect")?.Equals("100-continue", StringComparison.OrdinalIgnoreCase) == true)
            await stream.WriteAsync("HTTP/1.1 100 Continue\r\n\r\n"u8.ToArray(), ct);
        byte[]? body = null;
        while (true)
        {
            if (!chunked && raw.Length >= length) { body = raw.ToArray()[..length]; break; }
            if (chunked && Dechunk(raw.GetBuffer().AsSpan(0, (int)raw.Length), out body)) break;
            if (chunked && body is not null) return (null, Outcome.Error(400, "bad_request", "The chunked body is malformed."));
            if (raw.Length > MaxBodyBytes + MaxHeadBytes) return (null, Outcome.Error(413, "too_large", "The body is over 64 KB."));
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) throw new IOException("The client closed the connection.");
            raw.Write(buffer, 0, read);
        }
        if (body!.Length > MaxBodyBytes) return (null, Outcome.Error(413, "too_large", "The body is over 64 KB."));
        var path = first[1].Split('?')[0];
        return (new Request(first[0], path, headers, body), null);
    }

    /// <summary>A chunked body once all of it is there: true with the body; false with a null body
    /// while more is to come, or an empty one when it is malformed.</summary>
    private static bool Dechunk(ReadOnlySpan<byte> data, out byte[]? body)
    {
        var output = new MemoryStream();
        body = null;
        for (var at = 0; ;)
        {
            var line = data[at..].IndexOf("\r\n"u8);
            if (line < 0) return false;
            if (!int.TryParse(Encoding.Latin1.GetString(data.Slice(at, line)).Split(';')[0].Trim(), NumberStyles.AllowHexSpecifier, null, out var size)
                || size is < 0 or > MaxBodyBytes)
            {
                body = [];
                return false;
            }
            at += line + 2;
            if (size == 0)
            {
                // Trailers, if any, end at an empty line.
                if (!data[at..].StartsWith("\r\n"u8) && data[at..].IndexOf("\r\n\r\n"u8) < 0) return false;
                body = output.ToArray();
                return true;
            }
            if (data.Length < at + size + 2) return false;
            output.Write(data.Slice(at, size));
            at += size + 2;
        }
    }

    private async Task<Outcome> RouteAsync(Request request, IPEndPoint peer)
    {
        if (!request.Path.StartsWith(Base, StringComparison.Ordinal))
            return Outcome.Error(404, "not_found", "The plugin API is under /v1/.");
        var path = request.Path[Base.Length..];
        var method = request.Method;

        if (path == Registrations)
        {
            if (method != "POST") return NotAllowed();
            if (Json(request) is not { } document) return BadJson();
            using (document)
            {
                var (entry, problem) = ParseRegistration(document.RootElement);
                // Register takes a program the platform didn't name as null.
                return entry is null ? problem! : _service.Register(entry, RequestingProgram.Of(peer, Port)!);
            }
        }
        if (path.StartsWith(Registrations + "/", StringComparison.Ordinal))
        {
            var id = path[(Registrations.Length + 1)..];
            return method switch { "GET" => _service.Poll(id), "DELETE" => _service.Withdraw(id), _ => NotAllowed() };
        }
        if (path is not ("status" or "signals" or "alert"))
            return Outcome.Error(404, "not_found", "No such endpoint.");
        if (_service.Authenticate(Bearer(request)) is not { } plugin)
            return Unauthorized();

        switch (path, method)
        {
            case ("status", "GET"):
                return _service.GetStatus(plugin);
            case ("signals", "PUT" or "DELETE"):
                if (!_service.TakeUpdate(plugin.Id))
                    return Outcome.Error(429, "rate_limited", "Too many updates; at most 10 a second.");
                if (method == "DELETE") return _service.ClearSignals(plugin);
                if (Json(request) is not { } signals) return BadJson();
                using (signals) return _service.SetSignals(plugin, signals.RootElement);
            case ("alert", "POST"):
                if (Json(request) is not { } alert) return BadJson();
                using (alert) return await _service.AlertAsync(plugin, alert.RootElement);
            default:
                return NotAllowed();
        }
    }

    /// <summary>A WebSocket for an approved, switched-on plugin: its status pushes and taps.</summary>
    private async Task SocketAsync(NetworkStream stream, Request request, CancellationToken ct)
    {
        if (_service.Authenticate(Bearer(request)) is not { } approved)
        {
            await WriteAsync(stream, Unauthorized(), ct);
            return;
        }
        if (_service.Authenticated(approved.Id) is not { } plugin)
        {
            await WriteAsync(stream, Outcome.Error(403, PluginError.Stopped, "This plugin is switched off in BrineZo."), ct);
            return;
        }
        if (request.Method != "GET" || !request.Headers.TryGetValue("sec-websocket-key", out var key) || request.Path != Base + "events")
        {
            await WriteAsync(stream, Outcome.Error(400, "bad_request", "Open the WebSocket with GET /v1/events."), ct);
            return;
        }
        var socket = new PluginSocket(plugin, WebSocket.CreateFromStream(stream,
            new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) }));
        if (!_service.TryAddSocket(socket))
        {
            await WriteAsync(stream, Outcome.Error(429, "too_many_sockets", "At most 4 WebSockets per plugin."), ct);
            return;
        }
        try
        {
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), ct);
            if (_service.InitialStatus(plugin) is { } status) socket.SendStatus(status);
            await socket.RunAsync(ct);
        }
        finally { _service.RemoveSocket(socket); }
    }

    /// <summary>A registration body as the entry the user is asked about; every field is checked
    /// against <see cref="PluginRules"/>, and a field that fails refuses the whole registration.</summary>
    private static (PluginEntry? Entry, Outcome? Problem) ParseRegistration(JsonElement body)
    {
        static (PluginEntry?, Outcome?) Bad(string code, string message) => (null, Outcome.Error(400, code, message));
        if (!body.TryGetProperty("id", out var idElement) || idElement.ValueKind != JsonValueKind.String
            || !PluginRules.IsValidId(idElement.GetString()!))
            return Bad("bad_id", "id must be 3-64 of a-z, 0-9, . and -.");
        var id = idElement.GetString()!;

        var wants = new List<string>();
        foreach (var want in Items(body, "wants"))
        {
            if (want.ValueKind != JsonValueKind.String || !PluginRules.KnownWants.Contains(want.GetString()))
                return Bad("bad_want", "wants are signals, status, taps and effects.");
            if (!wants.Contains(want.GetString()!)) wants.Add(want.GetString()!);
        }

        var signals = new List<PluginSignalEntry>();
        foreach (var signal in Items(body, "signals"))
        {
            if (signals.Count == PluginRules.MaxSignals) return Bad(PluginError.TooManySignals, "At most 32 signals.");
            if (signal.ValueKind != JsonValueKind.Object || Text(signal, "name") is not { } name
                || !PluginRules.IsValidSignal(name) || PluginRules.IsLevelSignal(name) || signals.Any(s => s.Name == name))
                return Bad(PluginError.BadSignal, "Each signal needs its own name: 1-48 of a-z, 0-9 and -, not a level's.");
            Status? suggest = null;
            if (signal.TryGetProperty("suggest", out var level) && level.ValueKind != JsonValueKind.Null
                && (suggest = PluginRules.LevelFromApi(level)) is null)
                return Bad(PluginError.BadLevel, "suggest must be 0-6 or \"flash\".");
            signals.Add(new PluginSignalEntry(name, PluginRules.CleanText(Text(signal, "label"), PluginRules.MaxLabelLength) ?? name, suggest));
        }

        return (new PluginEntry
        {
            Id = id,
            Name = PluginRules.CleanText(Text(body, "name"), PluginRules.MaxNameLength) ?? id,
            Wants = wants,
            Signals = signals,
        }, null);
    }

    private static IEnumerable<JsonElement> Items(JsonElement body, string key) =>
        body.TryGetProperty(key, out var list) && list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];

    private static string? Text(JsonElement body, string key) =>
        body.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>The body as a JSON object, or null.</summary>
    private static JsonDocument? Json(Request request)
    {
        try
        {
            var document = JsonDocument.Parse(request.Body, new JsonDocumentOptions { MaxDepth = 16 });
            if (document.RootElement.ValueKind == JsonValueKind.Object) return document;
            document.Dispose();
        }
        catch (JsonException) { }
        return null;
    }

    private static string? Bearer(Request request) =>
        request.Headers.TryGetValue("authorization", out var value) && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? value[7..].Trim() : null;

    private static Outcome BadJson() => Outcome.Error(400, "bad_json", "The body must be a JSON object.");
    private static Outcome NotAllowed() => Outcome.Error(405, "method_not_allowed", "This endpoint doesn't take that method.");
    private static Outcome Unauthorized() => Outcome.Error(401, "unauthorized", "Send the token from your approval as \"Authorization: Bearer <token>\".");

    private static async Task WriteAsync(NetworkStream stream, Outcome outcome, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes(outcome.Body.ToJsonString());
        var head = $"HTTP/1.1 {outcome.Status} {(HttpStatusCode)outcome.Status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                   $"Content-Length: {body.Length}\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct);
        await stream.WriteAsync(body, ct);
    }
}
