namespace BrineZo.Meters;

using System.Text.Json;
using System.Text.Json.Nodes;
using BrineZo.Core;
using BrineZo.Core.Wled;

/// <summary>
/// Holds what should be showing and keeps it showing. Each preset is sent
/// with its own ten-minute nightlight timer, so a status left showing goes
/// out by itself if the app stops; a heartbeat renews it while the app runs.
/// Changes are sent immediately.
/// </summary>
public sealed class MeterDriver : IAsyncDisposable
{
    /// <summary>How long each meter sits on its preset before its own timer puts it to night.</summary>
    public static readonly TimeSpan NightlightDuration = TimeSpan.FromMinutes(10);

    /// <summary>
    /// How long a meter can take to draw current after swallowing a power-on
    /// packet - see <see cref="MeterDriver.SettleAsync"/>.
    /// </summary>
    public static readonly TimeSpan PowerOnSettle = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// How often a still-showing preset is renewed, well inside its
    /// ten-minute timer.
    /// </summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How long after a preset is sent before its brightness cap is applied
    /// as a plain set. Set after rather than in it, so the preset itself
    /// keeps its own brightness for the next time it is shown.
    /// </summary>
    public static readonly TimeSpan BrightnessAfterRecall = TimeSpan.FromMilliseconds(300);

    /// <summary>How long after a preset save the meter's reports are still taken as our own write coming back.</summary>
    public static readonly TimeSpan AfterSaveQuiet = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Every send, preview, save, renewal and dispose goes through this link, and only while _gate
    /// is held; OnState is the one path that reaches in from the link's own thread.
    /// </summary>
    private readonly IMeterLink _link;
    private readonly TimeProvider _time;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    /// <summary>
    /// Holds one caller at a time over the wire, so a stop, its restart gap and the show that
    /// follows are never split by another send.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private Status? _desired;
    private Status? _lastSent;
    private DateTimeOffset _lastRenewed;
    /// <summary>
    /// Taken together with _lastSendFromDark by SettleAsync to work out how much of PowerOnSettle
    /// is still owed.
    /// </summary>
    private DateTimeOffset _lastSendAt;
    /// <summary>
    /// Whether the last send might still be inside the meter's power supply
    /// sag. Set by <see cref="SendDesiredAsync"/> when a show went out from
    /// dark without the settle having been waited; cleared once settled.
    /// </summary>
    private bool _lastSendFromDark;
    private JsonObject? _preview;
    /// <summary>
    /// Set while the meter has been asked to answer a preview with its state; any report clears it,
    /// and until then AssumeRawShowing does not touch the tap detector.
    /// </summary>
    private volatile bool _replyPending;
    private readonly TapDetector _taps = new();
    /// <summary>While a save is committing, a report is our own write coming back - who wrote does not matter.</summary>
    private DateTimeOffset _ignoreReportsUntil = DateTimeOffset.MinValue;
    /// <summary>
    /// Guards the tap detector and the overlay bookkeeping, which OnState reaches from the link's
    /// thread without holding _gate.
    /// </summary>
    private readonly object _tapLock = new();
    /// <summary>
    /// A monotonic timestamp from GetTimestamp, not wall time, so WaitBeforeRaw is not thrown off
    /// by a clock change.
    /// </summary>
    private long _lastPresetAt;

    /// <summary>
    /// The brightness the user has set, in the 0-255 the meter uses and
    /// held however bright the presets themselves are. Applied once the
    /// preset has gone in rather than carried with it.
    /// </summary>
    private int? _brightnessCap;

    /// <summary>
    /// A scene to show outside any preset - the sidebar's custom colour and
    /// anything else not found in <c>presets.json</c> - sent over the preset
    /// of a status that covers it.
    /// </summary>
    /// <remarks>
    /// Deep-cloned in both directions - this object is handed to the driver
    /// by the UI and then mutated by its caller, so holding the caller's
    /// instance would compare a scene against itself.
    /// </remarks>
    private JsonObject? _overlay;

    /// <summary>
    /// The preset number the overlay has been applied over. Lets the state
    /// handler spot that the meter has re-applied that preset and so wiped the scene.
    /// </summary>
    private int? _overlayOver;

    /// <summary>
    /// Whether the scene has already been re-sent once after the meter reset
    /// it. Cleared whenever a preset is sent again.
    /// </summary>
    private bool _overlayRepaired;

    /// <summary>
    /// A scene has been decided to re-apply but has not yet been got
    /// through; <see cref="TickAsync"/> sends it.
    /// </summary>
    private volatile bool _needsOverlay;

    /// <summary>
    /// Whether a nightlight timer may be running on the meter, so the next
    /// show has to stop it first.
    /// </summary>
    private volatile bool _timerMayRun;
    /// <summary>
    /// Starts true so the first show after start is treated as a possible power-on and its scene
    /// waits out the settle.
    /// </summary>
    private bool _maybeDark = true;
    /// <summary>
    /// 0 or 1, swapped atomically so a second DisposeAsync does nothing.
    /// </summary>
    private int _disposed;
    /// <summary>A show was decided and could not be sent; <see cref="TickAsync"/> retries.</summary>
    private volatile bool _needsSend;

    /// <summary>Raised once with the status the meter asked for at its button.</summary>
    public event Action<Status>? ManualLevelRequested;

    /// <summary>The preset the meter reported at the last button touch.</summary>
    public int LastTouchPreset { get; private set; }
    /// <summary>The complete analysed button gesture.</summary>
    public MeterTouch? LastTouch { get; private set; }

    public MeterDriver(IMeterLink link, TimeProvider? time = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _link = link;
        _time = time ?? TimeProvider.System;
        // The default delay runs on the same TimeProvider, so a test clock drives both the waits
        // and the timestamps.
        _delay = delay ?? ((span, ct) => Task.Delay(span, _time, ct));
        _link.StateChanged += OnState;
        _link.ConnectionChanged += OnConnection;
    }

    public bool IsConnected => _link.IsConnected;
    public event Action<bool>? ConnectionChanged;
    /// <summary>True while a preview is on until the main app next applies or clears it.</summary>
    public bool IsPreviewing => Volatile.Read(ref _preview) is not null;

    public async Task StartAsync(CancellationToken ct = default)
    {
        _link.Start();
        // Read whether the meter's nightlight timer is running rather than assuming it.
        try
        {
            var initial = await _link.GetStateAsync(ct);
            // Gives the tap detector the preset already showing, so the first report is not taken
            // for a button press.
            lock (_tapLock) _taps.Observe(initial.Preset, _time.GetUtcNow());
            _timerMayRun = initial.NightlightOn;
        }
        catch (MeterLinkException)
        {
            // Be prepared for the worst when nothing answered.
            _timerMayRun = true;
        }
    }

    public Task<bool> ApplyAsync(Status status, CancellationToken ct = default) => ApplyCoreAsync(status, keepOverlay: true, null, ct);

    /// <summary>Same as <see cref="ApplyAsync(Status,CancellationToken)"/> but also sets the overlay.</summary>
    /// <param name="overlay">
    /// The scene to show over a status that covers one; null removes it.
    /// </param>
    public Task<bool> ApplyAsync(Status status, JsonObject? overlay, CancellationToken ct = default) => ApplyCoreAsync(status, keepOverlay: false, overlay, ct);

    private async Task<bool> ApplyCoreAsync(Status status, bool keepOverlay, JsonObject? overlay, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            _desired = status;

            // Only the overload that takes an overlay can change it; a deep comparison means a
            // rebuilt but equal scene counts as unchanged.
            var overlayChanged = !keepOverlay && !JsonNode.DeepEquals(_overlay, overlay);
            // The clone keeps later edits by the caller from reaching the held scene.
            if (overlayChanged) _overlay = (JsonObject?)overlay?.DeepClone();

            if (Volatile.Read(ref _preview) is not null)
            {
                // A send now would overwrite what the driver is showing.
                // The desire is kept and goes out when the preview ends.
                lock (_tapLock) _taps.Showing(status);
                return true;
            }

            // Anything new, or a show still owed, is sent; the same status again is not.
            if (_needsSend || status != _lastSent)
                return await SendDesiredAsync(ct);

            if (overlayChanged && Overlays(status))
            {
                // The same status can need a new overlay without the meter going out -
                // the scene sent for one colour must not stand for another.
                bool recovering;
                // Read under the tap lock because OnState sets and clears these from the link's
                // thread.
                lock (_tapLock) recovering = _overlayOver is not null || _needsOverlay;

                if (_overlay is not null)
                    await SendOverlayAsync(ct);
                else if (recovering)
                    // A scene went in and this status has none: sending the preset
                    // again is what takes the old scene down.
                    return await SendDesiredAsync(ct);
                else
                    // No scene known to have gone in, so nothing to take down.
                    _needsOverlay = false;
            }

            // False while a show is still owed after a failed send, so the caller learns the meter
            // may not be showing the status yet.
            return !_needsSend;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Relies on the enum order: every status from Free to DoNotDisturb, inclusive, can carry a
    /// scene.
    /// </summary>
    private static bool Overlays(Status status) => status is >= Status.Free and <= Status.DoNotDisturb;

    /// <summary>
    /// <paramref name="percent"/> is the normal brightness the user has
    /// chosen, 1-100. Null removes the cap and restores the preset's own
    /// brightness. Applied to the state rather than carried in a preset,
    /// so a change reaches the meter immediately and the presets on it
    /// are not rewritten every time the slider moves.
    /// </summary>
    public async Task SetBrightnessCapAsync(int? percent, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Example: 50% gives round(127.5), which is 128; 0 is raised to 1 and 150 is lowered
            // to 100 before scaling, so a cap never turns the meter fully dark.
            int? value = percent is null ? null : (int)Math.Round(Math.Clamp(percent.Value, 1, 100) * 255.0 / 100);
            // A cap equal to the held one sends nothing, whether the value is a number or null.
            if (value == _brightnessCap) return;
            _brightnessCap = value;

            // Held for the next show while previewing or while nothing is showing.
            if (_preview is not null || _lastSent is null or Status.Off) return;

            if (value is { } cap)
            {
                try { await _link.SendAsync(Brightness(cap), ct); }
                catch (MeterLinkException) { _needsSend = true; }
            }
            else
            {
                // Restored by sending the current status again, so the
                // preset's own brightness comes back.
                await SendDesiredAsync(ct);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Show a raw state on the meter in place of the desired status. The
    /// nightlight duration rides along, so a preview left on also goes out by itself.
    /// </summary>
    /// <param name="state">The state to show.</param>
    /// <param name="askState">Ask the meter to answer with its state when it does not push reports.</param>
    public async Task PreviewAsync(JsonObject state, CancellationToken ct = default, bool askState = false)
    {
        // Serialised behind the lock so a preview cannot interleave with a
        // live show's own wire writes. The live desire is kept untouched; the next
        // ApplyAsync after EndPreviewAsync replays it.
        await _gate.WaitAsync(ct);
        try
        {
            var cloned = (JsonObject)state.DeepClone();
            // Ask for the state in the answer when the meter does not push reports itself.
            if (askState && !_link.PushesState)
            {
                // The "v" flag asks the meter to answer with its state, standing in for the push
                // the link does not give.
                cloned["v"] = true;
                AssumeRawShowing();
                _replyPending = true;
            }

            // Published before the send so OnState and IsPreviewing see the preview even while the
            // wire write is still running.
            Volatile.Write(ref _preview, cloned);

            // Have to pass if we must restart the timer or not.
            await SendPreviewAsync(restartTimer: _timerMayRun, ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Detects a press of the meter's own button while previewing, for meters that do not report by themselves.
    /// </summary>
    public async Task CheckForTouchAsync(CancellationToken ct = default)
    {
        if (_link.PushesState) return;

        await _gate.WaitAsync(ct);
        try
        {
            // Polling only matters while a preview is on, because only then would the next tick
            // not resend the status.
            if (Volatile.Read(ref _preview) is null) return;

            // Set the raw clock as late as possible before the request.
            AssumeRawShowing();
            // The reply goes through the same handler as a pushed report, so a press found here
            // raises ManualLevelRequested as usual.
            OnState(await _link.GetStateAsync(ct));
        }
        catch (MeterLinkException) { }
        finally { _gate.Release(); }
    }

    /// <summary>How long the caller must wait before <see cref="PreviewAsync"/> so the solid's own apply has landed.</summary>
    public TimeSpan WaitBeforeRaw()
    {
        lock (_tapLock)
        {
            if (!_taps.AwaitingEcho) return TimeSpan.Zero;

            // Example: if LateApply were 500 ms and 200 ms have passed since the preset went out,
            // the caller waits 300 ms; once the gap is used up it waits zero.
            var wait = TapDetector.LateApply - _time.GetElapsedTime(_lastPresetAt);
            return wait > TimeSpan.Zero ? wait : TimeSpan.Zero;
        }
    }

    /// <summary>
    /// Tells the tap detector that a raw show is on, so the report that
    /// follows is not taken for a button press. Skipped while a reply to
    /// the preview is still awaited.
    /// </summary>
    private void AssumeRawShowing()
    {
        // -1 marks a raw show rather than a preset.
        if (Volatile.Read(ref _preview) is null || _replyPending) return;

        // Treats the meter as showing a raw scene from now on, so the next report with a different
        // preset is not taken for a press.
        lock (_tapLock) _taps.Observe(-1, _time.GetUtcNow());
    }

    /// <summary>Exit preview and resend the driver's last status, so the driver/meter agree again.</summary>
    public async Task EndPreviewAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Null the preview field while holding the gate so TickAsync / OnState
            // observe the exit as a single atomic transition.
            var wasPreviewing = Interlocked.Exchange(ref _preview, null) is not null;
            // With no preview to end, nothing is sent, so the call can be made freely; with no
            // status ever set, the meter keeps showing the preview.
            if (!wasPreviewing || _desired is not { } desired) return;

            // The raw form set the nightlight timer going, and a show left
            // over it would count down and turn itself off; SendDesiredAsync
            // stops it first.
            _timerMayRun = true;

            await SendDesiredAsync(ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Save <paramref name="presets"/> to the meter, ending any preview, and
    /// then show the desired status again so it uses the saved presets.
    /// </summary>
    public async Task SavePresetsAsync(JsonObject presets, CancellationToken ct = default)
    {
        // Both the save and the resend go through the gate: a show request that
        // lands mid-write waits for the preset set to be complete rather than being overwritten.
        await _gate.WaitAsync(ct);
        try
        {
            // A save during the power-on sag would meet the same brownout as a show.
            await SettleAsync(ct);

            Volatile.Write(ref _preview, null);

            // MaxValue shuts out every report for the whole write however long it takes, and the
            // finally block turns that into a short quiet window even when the write throws.
            lock (_tapLock) _ignoreReportsUntil = DateTimeOffset.MaxValue;
            try { await _link.SavePresetsAsync(presets, ct); }
            finally { lock (_tapLock) _ignoreReportsUntil = _time.GetUtcNow() + AfterSaveQuiet; }

            if (_desired is null) return;
            // The meter may have been left running a preview timer, so the resend stops it first.
            _timerMayRun = true;
            await SendDesiredAsync(ct);
        }
        finally { _gate.Release(); }
    }

    /// <summary>Turn the meter off.</summary>
    public Task<bool> TurnOffAsync(CancellationToken ct = default) => ApplyAsync(Status.Off, ct);

    /// <summary>
    /// Retries a show that could not be sent, sends a scene still owed, and
    /// renews a still-showing preset so it does not time out during a long
    /// meeting.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            if (_desired is not { } status) return;

            if (_preview is not null)
            {
                // Renewed only at the heartbeat or when a send is owed, which also keeps the
                // preview's own timer from running out.
                if (!_needsSend && _time.GetUtcNow() - _lastRenewed < HeartbeatInterval) return;

                await SendPreviewAsync(restartTimer: true, ct);
            }
            else
            {
                if (_needsSend)
                {
                    await SendDesiredAsync(ct);
                    return;
                }

                // A scene still owed goes before any renewal.
                if (_needsOverlay)
                {
                    await SendOverlayAsync(ct);
                    return;
                }

                // Off has no timer to renew.
                if (status == Status.Off || _time.GetUtcNow() - _lastRenewed < HeartbeatInterval) return;

                // Stop the timer, let it restart, fresh ten minutes.
                await RenewAsync(status, ct);
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Stop the nightlight, then send the preset, then apply the cap and
    /// scene. A show that powers the meter on is settled before anything
    /// else is sent. Assumes the caller holds <see cref="_gate"/>.
    /// </summary>
    private async Task<bool> SendDesiredAsync(CancellationToken ct)
    {
        var status = _desired!.Value;
        // Worked out before the send changes _lastSent; a null _lastSent, as after a preview, also
        // counts as dark.
        var fromDark = _lastSent is null or Status.Off;
        var powersOn = _maybeDark && status != Status.Off;

        var settled = false;
        try
        {
            await SettleAsync(ct);
            // No stop before Off: the show itself turns the meter off, so a running timer does not
            // matter.
            if (_timerMayRun && status != Status.Off)
            {
                await _link.SendAsync(Commands.StopNightlight(), ct);
                // The gap keeps the meter from treating the stop and the new timer as a single
                // change.
                await _delay(Commands.NightlightRestartGap, ct);
            }
            lock (_tapLock)
            {
                // Recorded before the send, so a report racing back from this show is matched to
                // it and not taken for a press.
                _taps.Sent(status, _time.GetUtcNow());
                _lastPresetAt = _time.GetTimestamp();
                RecalledLocked();
            }
            await _link.SendAsync(Commands.Show(status, NightlightDuration), ct);
            // The show carries a fresh timer, so no stop is owed before the next one.
            _timerMayRun = false;
            _maybeDark = status == Status.Off;
            // The settle is counted as waited only when AfterRecallAsync actually waited
            // PowerOnSettle, which happens when a scene rode on a power-on.
            settled = await AfterRecallAsync(status, powersOn, ct);
        }
        catch (MeterLinkException) { _needsSend = true; return false; }
        _needsSend = false;
        _lastSent = status;
        _lastRenewed = _lastSendAt = _time.GetUtcNow();
        // When the settle was not waited here, the next send waits out what is left of it.
        _lastSendFromDark = fromDark && status != Status.Off && !settled;
        return true;
    }

    /// <summary>
    /// Sends the scene and brightness cap after the preset, once the preset
    /// has had time to go in.
    /// </summary>
    /// <param name="fromDark">The preset powered the meter on, so a scene waits out the power-on settle too.</param>
    /// <returns>Whether the power-on settle was waited here.</returns>
    private async Task<bool> AfterRecallAsync(Status status, bool fromDark, CancellationToken ct)
    {
        var overlay = Overlays(status) ? _overlay : null;
        if (status == Status.Off || (_brightnessCap is null && overlay is null)) return false;

        // A power-on needs the two settles merged rather than added.
        var settle = fromDark && overlay is not null;
        // Example: with a 1200 ms settle against 300 ms, a power-on scene waits 1200 ms once
        // rather than 1500 ms.
        await _delay(settle && PowerOnSettle > BrightnessAfterRecall ? PowerOnSettle : BrightnessAfterRecall, ct);
        // The scene and the cap go in one message, so the meter never shows the scene at the
        // preset's brightness.
        var message = (JsonObject?)overlay?.DeepClone() ?? new JsonObject();
        if (_brightnessCap is { } cap) message["bri"] = cap;
        await _link.SendAsync(message, ct);
        if (overlay is not null) OverlaySent(status);
        return settle;
    }

    /// <summary>Send the scene again for a status that still needs one - see _needsOverlay.</summary>
    private async Task SendOverlayAsync(CancellationToken ct)
    {
        // Cleared before the early return so a scene that no longer applies is not tried again
        // every tick.
        _needsOverlay = false;
        if (_overlay is not { } overlay || _lastSent is not { } status || !Overlays(status)) return;

        try
        {
            await SettleAsync(ct);
            await _link.SendAsync((JsonObject)overlay.DeepClone(), ct);
            OverlaySent(status);
        }
        catch (MeterLinkException) { _needsSend = true; }
    }

    /// <summary>Record that an overlay was just written on top of the recalled preset, and against which one.</summary>
    private void OverlaySent(Status status)
    {
        lock (_tapLock)
        {
            _taps.SentRaw(_time.GetUtcNow());
            // Recorded so OnState can tell when the meter re-applies this preset and wipes the
            // scene.
            _overlayOver = Presets.For(status);
        }
        _needsOverlay = false;
    }

    private void RecalledLocked()
    {
        _overlayOver = null;
        _overlayRepaired = false;
        _needsOverlay = false;
    }

    private static JsonObject Brightness(int bri) => new() { ["bri"] = bri };

    /// <summary>
    /// Send the preview, with the show's nightlight duration riding along.
    /// </summary>
    /// <param name="restartTimer">Stop a running nightlight first so the timer starts afresh.</param>
    /// <param name="ct"></param>
    private async Task SendPreviewAsync(bool restartTimer, CancellationToken ct)
    {
        // The preview can be ended from OnState between ticks; nothing is sent then.
        if (_preview is not JsonObject preview) return;

        try
        {
            await SettleAsync(ct);
            if (restartTimer)
            {
                await _link.SendAsync(Commands.StopNightlight(), ct);
                await _delay(Commands.NightlightRestartGap, ct);
            }

            // Always ride nl along, even when restartTimer is false.
            var message = (JsonObject)preview.DeepClone();
            // Borrows the nightlight part of an ordinary show so a preview times out the same way;
            // the status chosen does not affect it.
            message["nl"] = Commands.Show(Status.Free, NightlightDuration)["nl"]!.DeepClone();
            await _link.SendAsync(message, ct);
            lock (_tapLock)
            {
                _taps.SentRaw(_time.GetUtcNow());
                RecalledLocked();
            }
            _timerMayRun = false;
            _needsSend = false;
            _maybeDark = false;
            // Raw has no status of its own.
            _lastSent = null;
            _lastRenewed = _lastSendAt = _time.GetUtcNow();
        }
        catch (MeterLinkException) { _needsSend = true; }
    }

    /// <summary>
    /// The heartbeat's own send. Stops the timer and starts it afresh. With
    /// a brightness cap or a scene on, only the timer is sent, so neither is
    /// lost; otherwise the preset is sent again.
    /// </summary>
    private async Task RenewAsync(Status status, CancellationToken ct)
    {
        try
        {
            await SettleAsync(ct);
            await _link.SendAsync(Commands.StopNightlight(), ct);
            await _delay(Commands.NightlightRestartGap, ct);

            // Resending the preset would bring back its own brightness and wipe the scene, so only
            // the timer goes out.
            if (_brightnessCap is not null || (_overlay is not null && Overlays(status)))
            {
                var message = new JsonObject { ["nl"] = Commands.Show(status, NightlightDuration)["nl"]!.DeepClone() };
                await _link.SendAsync(message, ct);
                _lastRenewed = _time.GetUtcNow();
            }
            else
            {
                lock (_tapLock)
                {
                    _taps.Sent(status, _time.GetUtcNow());
                    _lastPresetAt = _time.GetTimestamp();
                    RecalledLocked();
                }
                await _link.SendAsync(Commands.Show(status, NightlightDuration), ct);
                // False: the meter is already lit, so no power-on settle is owed.
                await AfterRecallAsync(status, false, ct);
                _lastRenewed = _time.GetUtcNow();
            }
        }
        catch (MeterLinkException) { _needsSend = true; }
    }

    /// <summary>
    /// Waits out the rest of <see cref="PowerOnSettle"/> after a show that
    /// turned the meter on, so the next packet does not land in the power
    /// supply's sag.
    /// </summary>
    private async Task SettleAsync(CancellationToken ct)
    {
        if (!_lastSendFromDark) return;

        // Example: 400 ms after a power-on send, 800 ms of the 1200 ms are still waited.
        var remaining = PowerOnSettle - (_time.GetUtcNow() - _lastSendAt);
        if (remaining > TimeSpan.Zero) await _delay(remaining, ct);
        _lastSendFromDark = false;
    }

    /// <summary>
    /// Every state report: a meter that pushes its state on change turns a
    /// physical control into this handler without a poll.
    /// </summary>
    private void OnState(MeterState state)
    {
        _replyPending = false;

        Status? manual;
        MeterTouch? arrived;
        lock (_tapLock)
        {
            var now = _time.GetUtcNow();
            manual = _taps.Observe(state.Preset, now);
            arrived = _taps.LastTouch;
            // Reports in the quiet window after a save are still observed, so the detector stays
            // in step, but they are never taken as presses.
            if (now < _ignoreReportsUntil) manual = null;

            // The meter re-applied the preset the scene was sent over, which
            // wipes the scene: send it once more.
            if (manual is null && _overlayOver is { } overlayOver && state.Preset == overlayOver
                && !_overlayRepaired && Volatile.Read(ref _preview) is null)
            {
                _overlayOver = null;
                // Repaired only once per send, so a meter that keeps re-applying the preset does
                // not loop the scene.
                _overlayRepaired = true;
                _needsOverlay = true;
            }

            // Preset 11 reported while a Free with a scene was sent: the scene is owed again,
            // once per send as above.
            if (manual is null && state.Preset == Presets.FreeHold && _overlay is not null && !_overlayRepaired
                && _lastSent == Status.Free && Volatile.Read(ref _preview) is null)
            {
                _overlayOver = null;
                _overlayRepaired = true;
                _needsOverlay = true;
            }
        }

        if (manual is null) return;

        // Act on that button locally - the next tick sends the requested status.
        _needsSend = true;
        // A press ends any preview, so the requested status is what goes out on the next send.
        Volatile.Write(ref _preview, null);
        LastTouchPreset = state.Preset;
        LastTouch = arrived;
        // Raised outside the tap lock, on the link's thread; handlers must not assume they are on
        // the UI thread.
        ManualLevelRequested?.Invoke(manual.Value);
    }

    private void OnConnection(bool connected)
    {
        if (connected)
        {
            // Whatever is held is not trusted - the meter may have been changed
            // while disconnected. Arm the stop-restart so the first real recall
            // is not the one that meets a meter with a countdown running.
            _needsSend = true;
            _timerMayRun = true;
            _maybeDark = true;
            lock (_tapLock)
            {
                // Earlier presets and timings say nothing about the meter now, so the tap history
                // is dropped.
                _taps.Forget();
                RecalledLocked();
            }
        }
        ConnectionChanged?.Invoke(connected);

        // ConnectionChanged is raised from the link's reader thread; applying
        // here directly would race the UI's own _gate holder on the same wire.
        if (connected && _desired is not null)
            _ = Task.Run(async () =>
            {
                try { await TickAsync(); }
                catch (ObjectDisposedException) { } // meter swapped - the new driver retries.
            });
    }

    /// <summary>Best-effort farewell: stop listening to the link and leave the nightlight alone.</summary>
    public async ValueTask DisposeAsync()
    {
        // Events are detached before the link is disposed so a late report cannot run against a
        // closed gate.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;

        _link.StateChanged -= OnState;
        _link.ConnectionChanged -= OnConnection;
        await _link.DisposeAsync();
        _gate.Dispose();
    }
}
