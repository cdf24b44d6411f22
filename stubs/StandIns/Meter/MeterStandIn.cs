// Stands in for a BrineZo meter (an LED bar running WLED firmware), which this machine has none of:
// the WLED JSON API and /ws WebSocket on 127.0.0.1 at a given port, its touch pad (POST
// /standin/tap|hold|double-tap, or tap/hold/double-tap on stdin), its USB serial line for the
// SerialPort stand-in, and an mDNS announcement of _wled._tcp. Written from the program's callers
// (src/BrineZo.Meters, src/BrineZo.Core/Wled).
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace StandIns.Meter;

/// <summary>A running stand-in meter; disposing it turns it off the network and the serial line.</summary>
public sealed class MeterStandIn : IAsyncDisposable
{
    private readonly WebApplication _web;
    private readonly MeterSerialLine? _serial;
    private MeterMdns? _mdns;

    private MeterStandIn(MeterDevice device, WebApplication web, MeterSerialLine? serial)
    {
        Device = device;
        _web = web;
        _serial = serial;
    }

    public MeterDevice Device { get; }

    /// <summary>The <c>StandIns meter</c> kind: runs one meter until the token ends, its touch pad on stdin.</summary>
    public static async Task RunAsync(int port, string[] args, CancellationToken stop)
    {
        await using var meter = await StartAsync(MeterOptions.Parse(port, args), stop);
        // The web host takes SIGTERM and Ctrl+C for itself, as a stop of the app.
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(stop, meter._web.Lifetime.ApplicationStopping);
        stop = ended.Token;
        var device = meter.Device;
        device.Changed += m => Console.WriteLine($"{device.Options.Name}: ps {m["state"]!["ps"]}, on {m["state"]!["on"]}");
        Console.WriteLine($"{device.Options.Name} ({device.Options.Mac}, {device.Options.Leds} LEDs) on {device.Url}"
            + (device.Options.Com is { } com ? $", serial {com}" : "") + (device.OnWifi ? "" : ", not on Wi-Fi yet")
            + "; type tap, hold or double-tap");
        _ = Task.Run(async () =>
        {
            while (await Console.In.ReadLineAsync(stop) is { } line)
                if (line.Trim().Length > 0 && !device.Touch(line))
                    Console.WriteLine("tap, hold or double-tap");
        }, stop);
        await Task.Delay(Timeout.Infinite, stop).ContinueWith(_ => { });
    }

    /// <summary>Starts a meter: its HTTP side at once, its serial line when it has a port name, mDNS once on Wi-Fi.</summary>
    public static async Task<MeterStandIn> StartAsync(MeterOptions options, CancellationToken ct = default)
    {
        var device = new MeterDevice(options);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));
        var web = builder.Build();
        web.UseWebSockets();
        Map(web, device);
        await web.StartAsync(ct);
        device.WebPort = new Uri(web.Urls.First()).Port;

        var serial = options.Com is { } com ? new MeterSerialLine(device, com) : null;
        serial?.Start();
        var meter = new MeterStandIn(device, web, serial);
        if (options.Announce)
        {
            if (device.OnWifi)
                meter.Announce();
            else
                device.JoinedWifi += meter.Announce;
        }
        return meter;
    }

    public async ValueTask DisposeAsync()
    {
        _mdns?.Dispose();
        if (_serial is not null)
            await _serial.DisposeAsync();
        await _web.StopAsync();
        await _web.DisposeAsync();
    }

    private void Announce() => _mdns ??= new MeterMdns(Device.Options, Device.WebPort);

    /// <summary>The Wi-Fi side answers only while the meter is on Wi-Fi; the touch pad always.</summary>
    private static void Map(WebApplication web, MeterDevice device)
    {
        static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
        web.MapGet("/json/info", () => device.OnWifi ? Json(device.Info()) : Results.NotFound());
        web.MapGet("/json/state", () => device.OnWifi ? Json(device.State()) : Results.NotFound());
        web.MapPost("/json/state", async (HttpRequest request) =>
        {
            if (!device.OnWifi)
                return Results.NotFound();
            if (await JsonNode.ParseAsync(request.Body) is not JsonObject command)
                return Results.BadRequest();
            device.Apply(command);
            return command["v"] is JsonValue v && v.TryGetValue(out bool verbose) && verbose
                ? Json(device.Message()) : Json(new JsonObject { ["success"] = true });
        });
        web.MapPost("/standin/{gesture}", (string gesture) =>
            device.Touch(gesture) ? Json(device.State()) : Results.NotFound());
        web.Map("/ws", async context =>
        {
            if (!device.OnWifi || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // Ended by the client going or by the meter stopping, which doesn't wait for clients.
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, web.Lifetime.ApplicationStopping);
            await PushAsync(socket, device, ended.Token);
        });
    }

    /// <summary>Sends the state on connecting and after every change, until the client goes.</summary>
    private static async Task PushAsync(WebSocket socket, MeterDevice device, CancellationToken aborted)
    {
        var outgoing = Channel.CreateUnbounded<JsonObject>();
        void Push(JsonObject message) => outgoing.Writer.TryWrite(message);
        device.Changed += Push;
        using var ended = CancellationTokenSource.CreateLinkedTokenSource(aborted);
        outgoing.Writer.TryWrite(device.Message());
        var writer = Task.Run(async () =>
        {
            await foreach (var message in outgoing.Reader.ReadAllAsync(ended.Token))
                await socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ended.Token);
        }, ended.Token);
        try
        {
            var buffer = new byte[1024];
            while (socket.State == WebSocketState.Open)
                if ((await socket.ReceiveAsync(buffer, aborted)).MessageType == WebSocketMessageType.Close)
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, aborted);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
        }
        finally
        {
            device.Changed -= Push;
            await ended.CancelAsync();
            await writer.ContinueWith(_ => { });
        }
    }
}
