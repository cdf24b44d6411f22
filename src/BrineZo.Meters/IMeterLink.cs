namespace BrineZo.Meters;

using BrineZo.Core.Wled;

using System.Text.Json.Nodes;

/// <summary>
/// How the service talks to a meter. WiFi and USB both expose WLED's JSON API, so to anything
/// above this interface they look identical. Every command returns what the device actually
/// applied, so the app can show the truth rather than what it optimistically asked for.
/// </summary>
public interface IMeterLink : IAsyncDisposable
{
    /// <summary>Both transports push state, so neither needs polling — it's here for a future transport that can't.</summary>
    bool PushesState => true;

    /// <summary>
    /// Stays false until Start has brought the link up. A USB probe polls this before it sends
    /// anything.
    /// </summary>
    bool IsConnected { get; }

    /// <summary>
    /// What the most recent loss of connection was. Read the instant <see cref="ConnectionChanged"/>
    /// reports the drop, since it's replaced when the next attempt begins.
    /// </summary>
    string? LastDisconnectReason { get; }

    /// <summary>
    /// Carries what the device actually applied, including the result of each SendAsync.
    /// </summary>
    event Action<MeterState>? StateChanged;

    /// <summary>
    /// The argument is the new connection state. Read LastDisconnectReason as soon as this reports
    /// false.
    /// </summary>
    event Action<bool>? ConnectionChanged;

    /// <summary>Begins the connect/read loop. Not awaitable: a sleeping meter just means "not connected yet", not an error.</summary>
    void Start();

    /// <summary>Fire-and-forget write. The result comes back through <see cref="StateChanged"/>; a failure shows as a disconnect.</summary>
    Task SendAsync(JsonObject command, CancellationToken cancellationToken = default);

    /// <summary>Stores the effect list on the meter's own flash, so it shows even never booted by the app.</summary>
    Task SavePresetsAsync(JsonObject presets, CancellationToken cancellationToken = default);

    Task<MeterState> GetStateAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Discovery treats a successful answer here as the handshake. Failures must surface as
    /// MeterLinkException, or the scan will not swallow them.
    /// </summary>
    Task<MeterInfo> GetInfoAsync(CancellationToken cancellationToken = default);
}
