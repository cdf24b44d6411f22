using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace BrineZo.Tests.Meters;

/// <summary>
/// A meter on 127.0.0.1 speaking the WLED JSON API: GET /json/info, GET and POST /json/state, the
/// /ws socket pushing <c>{"state","info"}</c> on every change, and the same JSON lines over a
/// loopback "serial" stream. Its touch pad is <see cref="Tap"/>, <see cref="Hold"/> and
/// <see cref="DoubleTap"/>. Knobs make it answer badly for the error paths.
/// </summary>
internal sealed class FakeMeter : IAsyncDisposable
{
    public const string Mac = "aabbccdd4a3d";
    private readonly HttpListener _http = new();
    private readonly List<Func<string, Task>> _listeners = [];
    private readonly List<WebSocket> _sockets = [];
    private readonly List<IDisposable> _serial = [];
    private readonly SemaphoreSlim _send = new(1, 1);
    private readonly List<JsonObject> _posts = [];

    public string Name { get; set; } = "BrineZo Desk";
    public int Preset { get; private set; } = -1;
    public bool On { get; private set; } = true;
    public int StatusCode { get; set; } = 200;
    public int Padding { get; set; }
    public bool Chunked { get; set; }
    public bool NotJson { get; set; }
    public TimeSpan Delay { get; set; }
    public bool RefuseSocket { get; set; }
    public int Port { get; }
    public Uri Address => new($"http://127.0.0.1:{Port}/");
    public string Ip => $"127.0.0.1:{Port}";

    public FakeMeter()
    {
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _http.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try
            {
                _http.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                _http.Prefixes.Clear();
            }
        }
        _ = ServeAsync();
    }

    /// <summary>Every command posted or written, in order.</summary>
    public IReadOnlyList<JsonObject> Posts
    {
        get
        {
            lock (_posts)
                return _posts.ToList();
        }
    }

    public int Connections
    {
        get
        {
            lock (_listeners)
                return _listeners.Count;
        }
    }

    /// <summary>One step of the cycle 1→…→7→1; from no preset, 1.</summary>
    public Task Tap() => Touch(Preset is >= 1 and < 7 ? Preset + 1 : 1);

    public Task Hold() => Touch(11);

    public Task DoubleTap() => Touch(8);

    /// <summary>Sends text as it is to every socket.</summary>
    public Task PushRawAsync(string text) => PushAsync(text);

    /// <summary>Closes every socket from the meter's side.</summary>
    public async Task DropSocketsAsync()
    {
        List<WebSocket> sockets;
        lock (_listeners)
            sockets = _sockets.ToList();
        foreach (var socket in sockets)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
    }

    /// <summary>The meter's USB line: JSON lines each way over a loopback socket.</summary>
    public Stream OpenSerial()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        client.Connect((IPEndPoint)listener.LocalEndpoint);
        var device = listener.AcceptTcpClient();
        listener.Stop();
        var stream = device.GetStream();
        lock (_listeners)
            _serial.Add(device);
        _ = SerialAsync(stream);
        return client.GetStream();
    }

    private async Task SerialAsync(NetworkStream stream)
    {
        Func<string, Task> push = text => stream.WriteAsync(Encoding.UTF8.GetBytes(text + "\n")).AsTask();
        lock (_listeners)
            _listeners.Add(push);
        try
        {
            using var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() is { } line)
            {
                var command = (JsonObject)JsonNode.Parse(line)!;
                if (command["v"] is not null)
                    await push(Pushed());
                else
                    await ApplyAsync(command);
            }
        }
        catch (IOException)
        {
        }
        lock (_listeners)
            _listeners.Remove(push);
    }

    private async Task Touch(int preset)
    {
        Preset = preset;
        await PushAsync(Pushed());
    }

    private async Task ServeAsync()
    {
        while (_http.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _http.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            if (request.Url!.AbsolutePath == "/ws")
            {
                await SocketAsync(context);
                return;
            }
            await Task.Delay(Delay);
            string body;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/json/state")
            {
                await ApplyAsync((JsonObject)JsonNode.Parse(await new StreamReader(request.InputStream).ReadToEndAsync())!);
                body = """{"success":true}""";
            }
            else
            {
                body = request.Url.AbsolutePath == "/json/info" ? Info().ToJsonString() : State().ToJsonString();
            }
            var bytes = Encoding.UTF8.GetBytes((NotJson ? "<html>" : body) + new string(' ', Padding));
            response.StatusCode = StatusCode;
            if (Chunked)
                response.SendChunked = true;
            else
                response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes);
            response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException or WebSocketException)
        {
        }
    }

    private async Task SocketAsync(HttpListenerContext context)
    {
        if (RefuseSocket || !context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        Func<string, Task> push = text => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default);
        lock (_listeners)
        {
            _listeners.Add(push);
            _sockets.Add(socket);
        }
        await PushAsync(Pushed(), push);
        var buffer = new byte[1024];
        try
        {
            while ((await socket.ReceiveAsync(buffer, default)).MessageType != WebSocketMessageType.Close)
            {
            }
        }
        catch (WebSocketException)
        {
        }
        lock (_listeners)
        {
            _listeners.Remove(push);
            _sockets.Remove(socket);
        }
    }

    private async Task ApplyAsync(JsonObject command)
    {
        lock (_posts)
            _posts.Add(command);
        if (command["ps"] is JsonValue ps)
            Preset = ps.GetValue<int>();
        if (command["seg"] is not null)
            Preset = -1;
        if (command["on"] is JsonValue on)
            On = on.GetValue<bool>();
        await PushAsync(Pushed());
    }

    private async Task PushAsync(string text, Func<string, Task>? only = null)
    {
        List<Func<string, Task>> listeners;
        lock (_listeners)
            listeners = only is null ? _listeners.ToList() : [only];
        await _send.WaitAsync();
        try
        {
            foreach (var push in listeners)
            {
                try
                {
                    await push(text);
                }
                catch (Exception e) when (e is IOException or WebSocketException or ObjectDisposedException)
                {
                }
            }
        }
        finally
        {
            _send.Release();
        }
    }

    private JsonObject State() => new() { ["on"] = On, ["ps"] = Preset, ["nl"] = new JsonObject { ["on"] = false } };

    private JsonObject Info() => new()
    {
        ["name"] = Name, ["mac"] = Mac, ["ver"] = "0.15.0", ["ip"] = "127.0.0.1",
        ["leds"] = new JsonObject { ["count"] = 21 }, ["wifi"] = new JsonObject { ["signal"] = 80 },
    };

    private string Pushed() => new JsonObject { ["state"] = State(), ["info"] = Info() }.ToJsonString();

    public ValueTask DisposeAsync()
    {
        _http.Stop();
        _http.Close();
        lock (_listeners)
            _serial.ForEach(s => s.Dispose());
        return ValueTask.CompletedTask;
    }
}

/// <summary>Polls a condition that another thread makes true.</summary>
internal static class Wait
{
    public static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 20)
        {
            Assert.True(waited < 5000, "timed out waiting");
            await Task.Delay(20);
        }
    }
}

/// <summary>An mDNS browse that finds the given addresses.</summary>
internal sealed class Announces(params Uri[] addresses) : BrineZo.Meters.IMdnsSource
{
    public Task<IReadOnlyList<Uri>> BrowseAsync(TimeSpan scanTime, CancellationToken ct) =>
        Task.FromResult<IReadOnlyList<Uri>>(addresses);
}
