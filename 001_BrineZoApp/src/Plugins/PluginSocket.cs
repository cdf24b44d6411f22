using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using BrineZo.Core.Settings;

namespace BrineZo.App.Plugins;

/// <summary>
/// One plugin's WebSocket: what BrineZo pushes to it (status changes, taps). Sends are queued and
/// go out in order from one loop, so a slow reader never holds up whoever sends; only the newest
/// status waits, since an older one is already out of date.
/// </summary>
public sealed class PluginSocket(PluginEntry plugin, WebSocket socket)
{
    /// <summary>How many messages may wait for a slow reader before the oldest are dropped.</summary>
    private const int Backlog = 64;

    private readonly Channel<string> _queue = Channel.CreateBounded<string>(
        new BoundedChannelOptions(Backlog) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly CancellationTokenSource _closed = new();
    private string? _status;
    private string _closeReason = "";

    public string PluginId => Plugin.Id;

    public PluginEntry Plugin { get; } = plugin;

    /// <summary>A status push; it replaces one still waiting.</summary>
    public void SendStatus(JsonObject status)
    {
        Volatile.Write(ref _status, status.ToJsonString());
        _queue.Writer.TryWrite("");   // a marker: the loop sends the newest status, if one still waits
    }

    public void Send(JsonObject message) => _queue.Writer.TryWrite(message.ToJsonString());

    /// <summary>Ends the connection, telling the plugin why.</summary>
    public void Close(string reason)
    {
        _closeReason = reason;
        _queue.Writer.TryComplete();
        _closed.Cancel();
    }

    /// <summary>Sends until closed, and reads until the plugin closes (its messages are not used).
    /// Returns when either side ends.</summary>
    internal async Task RunAsync(CancellationToken stop)
    {
        using var both = CancellationTokenSource.CreateLinkedTokenSource(stop, _closed.Token);
        var sending = SendLoopAsync(both.Token);
        var buffer = new byte[1024];
        try
        {
            while (socket.State == WebSocketState.Open)
                if ((await socket.ReceiveAsync(buffer, both.Token)).MessageType == WebSocketMessageType.Close) break;
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
        Close("");
        try { await sending; } catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
        try
        {
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, _closeReason, grace.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
    }

    private async Task SendLoopAsync(CancellationToken ct)
    {
        await foreach (var item in _queue.Reader.ReadAllAsync(ct))
        {
            var text = item.Length > 0 ? item : Interlocked.Exchange(ref _status, null);
            if (text is not null)
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
        }
    }
}
