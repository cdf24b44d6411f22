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
    /// <summary>The last status handed to <see cref="SendStatus"/>; the same one again isn't pushed.</summary>
    private string? _lastStatus;
    private string? _closeReason;

    public string PluginId => Plugin.Id;

    public PluginEntry Plugin { get; } = plugin;

    /// <summary>A status push when the status changed; it replaces one still waiting.</summary>
    public void SendStatus(JsonObject status)
    {
        var text = status.ToJsonString();
        if (Interlocked.Exchange(ref _lastStatus, text) == text) return;
        Volatile.Write(ref _status, text);
        _queue.Writer.TryWrite("");   // a marker: the loop sends the newest status, if one still waits
    }

    public void Send(JsonObject message) => _queue.Writer.TryWrite(message.ToJsonString());

    /// <summary>Ends the connection, telling the plugin why once what is queued has gone. A plugin
    /// that doesn't answer the close within <see cref="CloseGrace"/> is cut off.</summary>
    public void Close(string reason)
    {
        Interlocked.CompareExchange(ref _closeReason, reason, null);   // the first reason stands
        _queue.Writer.TryComplete();
        _closed.CancelAfter(CloseGrace);
    }

    private static readonly TimeSpan CloseGrace = TimeSpan.FromSeconds(2);

    /// <summary>Sends until closed, and reads until the plugin closes (its messages are not used).
    /// Returns when both sides have said goodbye. The host's stop closes it too, so the close still
    /// goes out within <see cref="CloseGrace"/>.</summary>
    internal async Task RunAsync(CancellationToken stop)
    {
        using var stopping = stop.Register(() => Close(""));
        var sending = SendLoopAsync(_closed.Token);
        var buffer = new byte[1024];
        try
        {
            while ((await socket.ReceiveAsync(buffer, _closed.Token)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException) { }
        Close("");
        try { await sending; }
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
        // The close goes out from here, after what was queued; cancelling the receive instead
        // would drop the connection without the close handshake.
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, _closeReason ?? "", ct);
    }
}
