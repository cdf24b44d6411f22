// Stands in for the Teams desktop client's third-party app API: the WebSocket on 127.0.0.1 (Teams
// listens on 8124, TeamsProtocol.DefaultPort) that TeamsLocalSource connects to. A client comes
// with `token` in its query when paired; `query-state` is answered with its request id and the
// meeting state (`meetingUpdate`: meeting, video, sharing, mute, canPair), and each change is
// pushed to every client. While a meeting can pair, an unpaired client's query puts up Teams'
// Allow prompt; allowing it hands that client a token (`tokenRefresh`). With the API switched
// off, clients hear `errorMsg` and nothing else.
//
// The person's side, on the same port: POST /control?meeting=on&video=on&sharing=off&mute=on
// &can-pair=on&api=off&allow=true (any subset; can-pair follows meeting unless given).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StandIns.Teams;

public static class TeamsStandIn
{
    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port), "teams", ct);

    public static WebApplication Build(int port)
    {
        var teams = new TeamsState();
        var app = Loopback.Create(port);
        app.UseWebSockets();
        app.MapGet("/", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            var paired = teams.Knows(context.Request.Query["token"]);
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await teams.ServeAsync(new Client(socket, paired), context.RequestAborted);
        });
        app.MapPost("/control", (HttpRequest request) => teams.ControlAsync(request.Query));
        return app;
    }

    private sealed class Client(WebSocket socket, bool paired)
    {
        private readonly SemaphoreSlim _send = new(1, 1);
        public WebSocket Socket => socket;
        public bool Paired { get; set; } = paired;
        public bool Asking { get; set; }

        public async Task SendAsync(JsonObject message)
        {
            await _send.WaitAsync();
            try { await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            finally { _send.Release(); }
        }

        public async Task CloseAsync()
        {
            await _send.WaitAsync();
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "API setting changed", CancellationToken.None); }
            catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
            finally { _send.Release(); }
        }
    }

    private sealed class TeamsState
    {
        private readonly object _lock = new();
        private readonly List<Client> _clients = [];
        private readonly HashSet<string> _tokens = [];
        private bool _meeting, _video, _sharing, _muted, _canPair, _apiOn = true;

        private static readonly JsonObject ApiOff = new() { ["errorMsg"] = "The third-party app API is disabled in Teams settings" };

        public bool Knows(string? token) { lock (_lock) return token is not null && _tokens.Contains(token); }

        public async Task ServeAsync(Client client, CancellationToken ct)
        {
            lock (_lock) _clients.Add(client);
            try
            {
                if (!ApiOn) await client.SendAsync(ApiOff.DeepClone().AsObject());
                var buffer = new byte[16 * 1024];
                using var message = new MemoryStream();
                while (client.Socket.State == WebSocketState.Open)
                {
                    var result = await client.Socket.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    var text = Encoding.UTF8.GetString(message.ToArray());
                    message.SetLength(0);
                    await AnswerAsync(client, text);
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { lock (_lock) _clients.Remove(client); }
        }

        private bool ApiOn { get { lock (_lock) return _apiOn; } }

        private async Task AnswerAsync(Client client, string text)
        {
            JsonObject? request;
            try { request = JsonNode.Parse(text) as JsonObject; }
            catch (JsonException) { request = null; }
            if (!ApiOn) { await client.SendAsync(ApiOff.DeepClone().AsObject()); return; }
            var id = request?["requestId"]?.DeepClone();
            if (request?["action"] is not JsonValue action || !action.TryGetValue<string>(out var name) || name != "query-state")
            {
                await client.SendAsync(new JsonObject { ["requestId"] = id, ["errorMsg"] = "Unknown action" });
                return;
            }
            await client.SendAsync(new JsonObject { ["requestId"] = id, ["response"] = "Success" });
            bool prompt;
            JsonObject update;
            lock (_lock)
            {
                update = Update();
                // Teams asks the person only while a meeting lets an app pair, once per client.
                prompt = !client.Paired && _canPair && !client.Asking;
                if (prompt) client.Asking = true;
            }
            await client.SendAsync(update);
            if (prompt) Console.WriteLine("teams: an app asks to pair; allow it with POST /control?allow=true");
        }

        public async Task<IResult> ControlAsync(IQueryCollection query)
        {
            List<Client> clients;
            bool apiChanged;
            var tokens = new List<(Client Client, string Token)>();
            JsonObject update;
            lock (_lock)
            {
                _meeting = query.Flag("meeting") ?? _meeting;
                _canPair = query.Flag("can-pair") ?? query.Flag("meeting") ?? _canPair;
                _video = query.Flag("video") ?? _video;
                _sharing = query.Flag("sharing") ?? _sharing;
                _muted = query.Flag("mute") ?? _muted;
                var api = query.Flag("api") ?? _apiOn;
                apiChanged = api != _apiOn;
                _apiOn = api;
                clients = [.. _clients];
                if (query.Flag("allow") == true)
                    foreach (var client in clients.Where(c => c.Asking && !c.Paired))
                    {
                        var token = Convert.ToHexStringLower(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
                        _tokens.Add(token);
                        client.Paired = true;
                        client.Asking = false;
                        tokens.Add((client, token));
                    }
                update = Update();
            }
            foreach (var (client, token) in tokens) await client.SendAsync(new JsonObject { ["tokenRefresh"] = token });
            // Switching the API drops the connections, switched off with a word why; clients reconnect to the new setting.
            foreach (var client in clients)
            {
                if (apiChanged && !ApiOn) await client.SendAsync(ApiOff.DeepClone().AsObject());
                await (apiChanged ? client.CloseAsync() : client.SendAsync(update.DeepClone().AsObject()));
            }
            Console.WriteLine($"teams: {update["meetingUpdate"]!.ToJsonString()} api {(ApiOn ? "on" : "off")}, {tokens.Count} paired now");
            return Results.Text(update.ToJsonString(), "application/json");
        }

        private JsonObject Update() => new()
        {
            ["meetingUpdate"] = new JsonObject
            {
                ["meetingState"] = new JsonObject
                {
                    ["isInMeeting"] = _meeting, ["isVideoOn"] = _video, ["isSharing"] = _sharing, ["isMuted"] = _muted,
                },
                ["meetingPermissions"] = new JsonObject { ["canPair"] = _canPair },
            },
        };
    }
}
