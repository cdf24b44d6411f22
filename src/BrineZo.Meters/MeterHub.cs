/*
 * Keeps one session per claimed meter, keyed by MAC ignoring case, and holds the desired status,
 * look, brightness cap and lip overlay under one lock. Each change is copied out of the lock and
 * then sent to every driver, with SafeAsync swallowing link, disposal and cancellation errors per
 * driver so one failing meter does not stop the rest. TickAsync drives the periodic work: it ticks
 * every driver, calls SyncPresetsAsync per session, then, if no other search holds the maintenance
 * semaphore, searches USB ports and then Wi-Fi for sessions whose link is down. ConnectAsync
 * builds a driver for a found meter, swaps it into the session and replays the current cap, status
 * and overlay, so a reconnecting meter catches up. Previews and effects exclude each other and end
 * on a switch to Off or on a level picked on a meter.
 */
using System.Text.Json.Nodes;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>
/// Every claimed meter as a session with at most one driver, on USB or Wi-Fi. The desired
/// status, look, brightness cap, previews and effects fan out to every driver it holds.
/// </summary>
public sealed partial class MeterHub : IAsyncDisposable
{
    /// <summary>How long a fresh driver that has not yet connected is not counted as offline.</summary>
    public static readonly TimeSpan ConnectGrace = TimeSpan.FromSeconds(20);

    /// <summary>How long a meter must be off USB before Wi-Fi is tried.</summary>
    public static readonly TimeSpan UsbFallback = TimeSpan.FromSeconds(10);

    /// <summary>Same, for a meter whose link was not USB.</summary>
    public static readonly TimeSpan WifiRelook = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Minimum gap between Wi-Fi browses in FindWifiAsync; direct probes of a meter's last IP are
    /// not held back by it.
    /// </summary>
    public static readonly TimeSpan BrowseInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PresetRetry = TimeSpan.FromMinutes(1);

    private readonly IMeterLocator _locator;
    private readonly TimeProvider _time;
    /// <summary>
    /// Passed unchanged to each new MeterDriver, including when it is null.
    /// </summary>
    private readonly Func<TimeSpan, CancellationToken, Task>? _delay;
    /// <summary>
    /// Guards the session and port maps, the look hashes and every desired-state field; callers
    /// copy what they need out of it and await only after releasing it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by MAC ignoring case, so two MACs that differ only in letter case share one session.
    /// </summary>
    private readonly Dictionary<string, Session> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last probe result per USB port; a null value marks a port that was probed and held no meter,
    /// so it is not probed again until it drops off the locator's list.
    /// </summary>
    private readonly Dictionary<string, DiscoveredMeter?> _ports = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Lets one USB/Wi-Fi search run at a time; TickAsync skips its search rather than wait, and
    /// SuspendUsbAsync takes and releases it once as a barrier.
    /// </summary>
    private readonly SemaphoreSlim _maintain = new(1, 1);
    /// <summary>
    /// Preset fingerprint per edition for the current look, filled lazily by HashFor and cleared
    /// whenever the look changes.
    /// </summary>
    private readonly Dictionary<Edition, string> _lookHashes = [];


    /// <summary>
    /// Null until the first ApplyAsync; while null, a connect sends no status and effects refuse to
    /// start.
    /// </summary>
    private Status? _desired;
    private LookSettings? _look;
    private bool _previewing;
    private bool _effect;
    /// <summary>
    /// Source of the running effect, linked to its caller's token; CancelEffectAsync cancels it and
    /// the effect clears it when it ends.
    /// </summary>
    private CancellationTokenSource? _effectStop;
    private int? _brightnessCap;
    private Rgb? _lipOverlay;
    /// <summary>
    /// Count of open SuspendUsbAsync handles, changed with Interlocked because handles are disposed
    /// outside the lock; the USB search runs only while it is zero.
    /// </summary>
    private int _usbSuspended;
    /// <summary>
    /// Set once by DisposeAsync through Interlocked.Exchange, so a second dispose returns at once.
    /// </summary>
    private int _disposed;
    /// <summary>
    /// MinValue lets the first browse happen at once, since any real time minus it is far past
    /// BrowseInterval.
    /// </summary>
    private DateTimeOffset _lastBrowse = DateTimeOffset.MinValue;

    /// <summary>
    /// A TimeProvider other than the system one makes every grace period, fallback and effect hold
    /// follow that clock.
    /// </summary>
    public MeterHub(IMeterLocator locator, TimeProvider? time = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _locator = locator;
        _time = time ?? TimeProvider.System;
        _delay = delay;
    }

    /// <summary>A level picked on a meter itself, with the touched preset and the touch.</summary>
    public event Action<string, Status, int, MeterTouch>? ManualLevelRequested;

    /// <summary>The view changed: a meter left or came back, took an address, or finished syncing.</summary>
    public event Action? Changed;

    /// <summary>Presets written to a meter, by MAC and hash.</summary>
    public event Action<string, string>? PresetsWritten;

    /// <summary>
    /// Raised by ConnectAsync with the MAC, IP and port it connected through when either is new;
    /// either may be null.
    /// </summary>
    public event Action<string, string?, string?>? AddressLearned;

    /// <summary>Every claimed meter, one view each, in the order they were claimed.</summary>
    public IReadOnlyList<MeterView> Views
    {
        get
        {
            // Read before locking, so every view in one call is judged against the same instant.
            var now = _time.GetUtcNow();
            lock (_lock)
            {
                // HashFor runs inside the lock, which matters because it reads and fills
                // _lookHashes.
                return _sessions.Values.OrderBy(s => s.Meter.ClaimedAt)
                    .Select(s => s.View(now, _desired, HashFor)).ToList();
            }
        }
    }

    /// <summary>Meters found on USB that are not claimed.</summary>
    public IReadOnlyList<DiscoveredMeter> UnclaimedOnUsb
    {
        get
        {
            // Ports whose probe found nothing hold null and OfType drops them; meters whose MAC
            // has a session are claimed and left out.
            lock (_lock)
                return _ports.Values.OfType<DiscoveredMeter>()
                    .Where(m => !_sessions.ContainsKey(m.Mac))
                    .OrderBy(m => m.Port).ToList();
        }
    }

    public bool AnyConnected
    {
        get
        {
            // Sessions with no link count as not connected.
            lock (_lock)
                return _sessions.Values.Any(s => s.Link?.IsConnected ?? false);
        }
    }

    /// <summary>Applies the claimed list: new meters get a session, dropped ones lose their driver.</summary>
    public async Task SetMetersAsync(IReadOnlyList<MeterEntry> meters)
    {
        List<Session> removed;
        lock (_lock)
        {
            // Two entries with the same MAC, ignoring case, make ToDictionary throw before any
            // session is changed.
            var wanted = meters.ToDictionary(m => m.Mac, StringComparer.OrdinalIgnoreCase);
            removed = _sessions.Values.Where(s => !wanted.ContainsKey(s.Meter.Mac)).ToList();
            foreach (var gone in removed)
                _sessions.Remove(gone.Meter.Mac);
            foreach (var meter in meters)
            {
                // A meter already held keeps its session, driver and connection; only its entry is
                // replaced.
                if (_sessions.TryGetValue(meter.Mac, out var session))
                    session.Meter = meter;
                else
                    _sessions[meter.Mac] = new Session(meter, _time.GetUtcNow());
            }
        }
        // Drivers are disposed after the lock is released, since disposing is awaited.
        foreach (var session in removed)
            await session.DisposeDriverAsync();

        Changed?.Invoke();
    }

    public async Task SetLookAsync(LookSettings look, CancellationToken ct = default)
    {
        List<Session> sessions;
        lock (_lock)
        {
            _look = look;
            // Every edition's hash for the old look goes with it.
            _lookHashes.Clear();
            sessions = _sessions.Values.ToList();
        }
        foreach (var session in sessions)
            session.PresetFailedAt = null;
        // Sessions are synced one after another, in map order.
        foreach (var session in sessions)
            await SyncPresetsAsync(session, ct);
        Changed?.Invoke();
    }

    /// <summary>Sets desired state and fans it to every driver; a meter without a driver gets it
    /// on its next connect. The lip overlay already set stays on.</summary>
    public Task ApplyAsync(Status status, CancellationToken ct = default) =>
        ApplyCoreAsync(status, true, null, ct);

    /// <summary>Same, with <paramref name="lipOverlay"/> replacing the overlay; null clears it.</summary>
    public Task ApplyAsync(Status status, Rgb? lipOverlay, CancellationToken ct = default) =>
        ApplyCoreAsync(status, false, lipOverlay, ct);

    /// <summary>
    /// Changed only through the ApplyAsync overload that takes an overlay.
    /// </summary>
    public Rgb? LipOverlay
    {
        get
        {
            lock (_lock)
                return _lipOverlay;
        }
    }

    /// <summary>
    /// keepOverlay tells the two public overloads apart: true leaves _lipOverlay as it is, false
    /// replaces it, null clearing it.
    /// </summary>
    private async Task ApplyCoreAsync(Status status, bool keepOverlay, Rgb? lipOverlay, CancellationToken ct)
    {
        bool endPreview;
        List<(MeterDriver Driver, JsonObject? Overlay)> targets;
        lock (_lock)
        {
            _desired = status;
            if (!keepOverlay)
                _lipOverlay = lipOverlay;
            // Each target's overlay is built from its own layout; a session whose layout is
            // unknown gets none even when an overlay is set.
            targets = _sessions.Values.Where(s => s.Driver != null)
                .Select(s => (Driver: s.Driver!, Overlay: OverlayFor(s.Layout))).ToList();
            // Off ends any running preview or effect, since neither may start under it.
            endPreview = (_previewing || _effect) && status is Status.Off;
        }
        // A meter with no driver yet is not sent anything here; ConnectAsync reads _desired after
        // it starts the driver.
        await Task.WhenAll(targets.Select(t => SafeAsync(() => t.Driver.ApplyAsync(status, t.Overlay, ct))));
        // The effect is canceled before the preview ends; EndPreviewAsync then tells every driver
        // to end its preview.
        if (endPreview)
        {
            await CancelEffectAsync();
            await EndPreviewAsync(ct);
        }
        Changed?.Invoke();
    }

    /// <summary>Caps every driver's brightness; nothing is sent when the cap did not change.</summary>
    public async Task SetBrightnessCapAsync(int? percent, CancellationToken ct = default)
    {
        List<MeterDriver> drivers;
        lock (_lock)
        {
            // Null equals null here, so clearing a cap that is already clear sends nothing.
            if (_brightnessCap == percent)
                return;
            _brightnessCap = percent;
            drivers = _sessions.Values.Select(s => s.Driver).OfType<MeterDriver>().ToList();
        }
        await Task.WhenAll(drivers.Select(d => SafeAsync(() => d.SetBrightnessCapAsync(percent, ct))));
    }

    public bool IsPreviewing
    {
        get
        {
            lock (_lock)
                return _previewing;
        }
    }

    /// <summary>
    /// Refused while the status is Off, but runs when no status is set yet. _previewing is set
    /// before any effect is canceled, so the effect's finally sees a look preview and does not hand
    /// the meters back over it.
    /// </summary>
    public async Task PreviewAsync(LookSettings look, Status level, CancellationToken ct = default)
    {
        List<Session> sessions;
        lock (_lock)
        {
            if (_desired is Status.Off)
                return;
            _previewing = true;
            sessions = _sessions.Values.ToList();
        }
        await CancelEffectAsync();
        // Drivers get the preview one after another; sessions with no driver or no known layout
        // are skipped.
        foreach (var session in sessions)
        {
            var driver = session.Driver;
            if (driver == null)
                continue;
            var layout = session.Layout;
            if (layout == null)
                continue;
            await SafeAsync(() => driver.PreviewAsync(PresetWriter.PreviewState(layout, look, level), ct, false));
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Wraps one builder and its hold time into a single-frame effect.
    /// </summary>
    public Task<bool> ShowEffectAsync(Func<MeterLayout, LookSettings, Status, int?, JsonObject> build, TimeSpan duration, CancellationToken ct = default) =>
        ShowEffectAsync([new EffectFrame(build, duration)], ct);

    /// <summary>Plays the frames on every connected meter, then hands the meters back to their
    /// look. False when nothing was shown.</summary>
    public async Task<bool> ShowEffectAsync(IReadOnlyList<EffectFrame> frames, CancellationToken ct = default)
    {
        CancellationTokenSource stop;
        List<(MeterDriver Driver, MeterLayout Layout)> targets;
        lock (_lock)
        {
            // Only one preview or effect runs at a time, and none while the meters are off or
            // have no status yet.
            if (frames.Count == 0 || _desired is not Status desired || desired is Status.Off
                || _previewing || _effect)
                return false;
            // Only connected drivers with a known layout take part, and the list is fixed for the
            // whole effect, so a meter that connects mid-effect shows none of it.
            targets = _sessions.Values.Where(s => s.Driver is { IsConnected: true } && s.Layout != null)
                .Select(s => (Driver: s.Driver!, Layout: s.Layout!)).ToList();
            if (targets.Count == 0)
                return false;
            _effect = true;
            // Linked to ct, so either the caller's cancel or CancelEffectAsync stops the frames.
            stop = _effectStop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        }
        // Cancellation from the caller or CancelEffectAsync is swallowed below, so a cut-short
        // effect still returns true, as does a break on Off.
        try
        {
            try
            {
                // One wait for the longest WaitBeforeRaw among the targets, so the first frame
                // goes to all of them together; a cancel during it skips every frame.
                var wait = targets.Max(t => t.Driver.WaitBeforeRaw());
                if (wait > TimeSpan.Zero)
                    await Task.Delay(wait, _time, stop.Token);
                foreach (var frame in frames)
                {
                    LookSettings look;
                    Status shown;
                    int? cap;
                    lock (_lock)
                    {
                        // Each frame rereads the status, so a switch to Off stops
                        // the effect, and a change to another level shows from the next frame.
                        if (_desired is not Status desired || desired is Status.Off)
                            break;
                        // A look never set falls back to a default LookSettings.
                        look = _look ?? new LookSettings();
                        shown = desired;
                        cap = _brightnessCap;
                    }
                    // Checked before sending, so a cancel that lands between frames sends nothing
                    // more.
                    stop.Token.ThrowIfCancellationRequested();
                    await Task.WhenAll(targets.Select(t => SafeAsync(() =>
                        t.Driver.PreviewAsync(frame.Build(t.Layout, look, shown, cap), stop.Token, true))));
                    // The hold uses the hub's clock; a cancel ends it early and goes straight to
                    // the finally.
                    await Task.Delay(frame.Hold, _time, stop.Token);
                }
            }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Handing back uses CancellationToken.None so a canceled effect still gets its meters
            // back; each driver first checks for a touch, then ends its preview. LookPreviewing is
            // reread per driver, and when a look preview started meanwhile both steps are skipped
            // so they don't undo it.
            await Task.WhenAll(targets.Select(t => SafeAsync(() =>
                LookPreviewing ? Task.CompletedTask : t.Driver.CheckForTouchAsync(CancellationToken.None))));
            await Task.WhenAll(targets.Select(t => SafeAsync(() =>
                LookPreviewing ? Task.CompletedTask : t.Driver.EndPreviewAsync(CancellationToken.None))));
            lock (_lock)
            {
                _effect = false;
                // Cleared only while it still points at this effect's source, so a newer source is
                // never dropped.
                if (_effectStop == stop)
                    _effectStop = null;
            }
            // CancelEffectAsync catches ObjectDisposedException for a source disposed between its
            // read and its cancel.
            stop.Dispose();
        }
        return true;
    }

    private bool LookPreviewing
    {
        get
        {
            lock (_lock)
                return _previewing;
        }
    }

    /// <summary>
    /// Reads the source under the lock and cancels outside it; with no effect running it returns a
    /// completed task.
    /// </summary>
    private Task CancelEffectAsync()
    {
        CancellationTokenSource? stop;
        lock (_lock)
            stop = _effectStop;
        try
        {
            return stop?.CancelAsync() ?? Task.CompletedTask;
        }
        catch (ObjectDisposedException)
        {
            return Task.CompletedTask;
        }
    }

    public bool IsShowingEffect
    {
        get
        {
            lock (_lock)
                return _effect;
        }
    }

    /// <summary>
    /// Also runs when only an effect is active; it then tells every driver to end its preview but
    /// leaves _effect to the effect's own finally.
    /// </summary>
    public async Task EndPreviewAsync(CancellationToken ct = default)
    {
        List<MeterDriver> drivers;
        lock (_lock)
        {
            if (!_previewing && !_effect)
                return;
            _previewing = false;
            drivers = _sessions.Values.Select(s => s.Driver).OfType<MeterDriver>().ToList();
        }
        await Task.WhenAll(drivers.Select(d => SafeAsync(() => d.EndPreviewAsync(ct))));
        Changed?.Invoke();
    }

    /// <summary>
    /// The timeout both cancels the token and bounds the wait; the resulting TimeoutException or
    /// OperationCanceledException is swallowed, so this returns after about timeout at most.
    /// </summary>
    public async Task TurnOffAllAsync(TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        try
        {
            await ApplyAsync(Status.Off, cts.Token).WaitAsync(timeout);
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException) { }
    }

    /// <summary>
    /// The session is removed first, so a ConnectAsync still probing this meter finds it unclaimed
    /// and drops its new driver. An unknown MAC returns at once; otherwise the meter gets up to
    /// three seconds to turn off before its driver is disposed.
    /// </summary>
    public async Task ForgetAsync(string mac)
    {
        Session? session;
        lock (_lock)
            _sessions.Remove(mac, out session);
        if (session == null)
            return;
        var driver = session.Driver;
        if (driver != null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await SafeAsync(() => driver.TurnOffAsync(cts.Token));
        }
        await session.DisposeDriverAsync();
        Changed?.Invoke();
    }

    /// <summary>Flashes a meter so it can be told apart for <paramref name="duration"/>, then puts
    /// back the desired status. A meter without a driver, or not claimed, is skipped.</summary>
    public async Task IdentifyAsync(string mac, TimeSpan duration, CancellationToken ct = default)
    {
        MeterDriver? driver;
        lock (_lock)
            driver = _sessions.GetValueOrDefault(mac)?.Driver;
        if (driver == null)
            return;
        // Status.Camera is what the meter shows during the flash.
        await SafeAsync(() => driver.ApplyAsync(Status.Camera, ct));
        // A cancel ends the flash early; the desired status still goes back.
        await SafeAsync(() => Task.Delay(duration, _time, ct));
        // Read after the wait, so a status set during the flash is the one put back; with none
        // set, the meter is left showing Camera.
        Status? back;
        lock (_lock)
            back = _desired;
        if (back is Status status)
            await SafeAsync(() => driver.ApplyAsync(status, CancellationToken.None));
    }

    /// <summary>Lets go of every USB meter and its port until the returned handle is disposed.</summary>
    public async Task<IAsyncDisposable> SuspendUsbAsync()
    {
        // Raised first, so any FindUsbAsync that starts after this returns early.
        Interlocked.Increment(ref _usbSuspended);
        // A tick's search that is already past its check finishes first, so the USB meters it
        // connects are let go below.
        await _maintain.WaitAsync();
        // Released at once; taking it only waits out a search already running.
        _maintain.Release();
        List<Session> usb;
        lock (_lock)
            usb = _sessions.Values.Where(s => s.Kind == LinkKind.Usb).ToList();
        foreach (var session in usb)
            await session.DisposeDriverAsync();
        // Cleared so every port is probed again once USB search resumes.
        lock (_lock)
            _ports.Clear();
        Changed?.Invoke();
        // Disposing the handle only lowers the count; meters come back through the next tick's USB
        // search, and each suspend needs its own handle disposed.
        return new Resumer(this);
    }

    /// <summary>
    /// Driver ticks run together, then presets sync per session, then the search. USB is searched
    /// before Wi-Fi, so a meter just connected on USB is inside its fallback time and NeedsWifi
    /// does not send it to Wi-Fi the same tick.
    /// </summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        List<MeterDriver> drivers;
        lock (_lock)
            drivers = _sessions.Values.Select(s => s.Driver).OfType<MeterDriver>().ToList();
        await Task.WhenAll(drivers.Select(d => SafeAsync(() => d.TickAsync(ct))));

        List<Session> sessions;
        lock (_lock)
            sessions = _sessions.Values.ToList();
        foreach (var session in sessions)
            await SyncPresetsAsync(session, ct);

        // A zero timeout skips the search while another one runs; ct already canceled throws here.
        if (!await _maintain.WaitAsync(0, ct))
            return;
        try
        {
            await FindUsbAsync(ct);
            await FindWifiAsync(ct);
        }
        finally
        {
            _maintain.Release();
        }
    }

    /// <summary>
    /// Meters are not turned off here; only their drivers are disposed. A ConnectAsync finishing
    /// later finds its MAC unclaimed and disposes its own driver.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        List<Session> sessions;
        lock (_lock)
        {
            sessions = _sessions.Values.ToList();
            _sessions.Clear();
        }
        foreach (var session in sessions)
            await session.DisposeDriverAsync();
    }

    private async Task FindUsbAsync(CancellationToken ct)
    {
        if (Volatile.Read(ref _usbSuspended) > 0)
            return;
        var present = _locator.UsbPorts().ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = false;
        HashSet<string> held;
        lock (_lock)
        {
            // A port gone from the list is dropped; only one that had held a meter counts as a
            // change.
            foreach (var port in _ports.Keys.Where(p => !present.Contains(p)).ToList())
            {
                changed |= _ports[port] != null;
                _ports.Remove(port);
            }
            // Ports held by USB sessions are not probed again.
            held = _sessions.Values.Where(s => s.Kind == LinkKind.Usb && s.Port != null)
                .Select(s => s.Port!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        foreach (var port in present.Where(p => !held.Contains(p)))
        {
            bool known;
            DiscoveredMeter? found;
            lock (_lock)
                known = _ports.TryGetValue(port, out found);
            // Only a port never seen is probed; a cached null skips it.
            if (!known)
            {
                found = await _locator.ProbeUsbAsync(port, ct);
                lock (_lock)
                    _ports[port] = found;
                changed |= found != null;
            }
            if (found == null)
                continue;
            Session? session;
            lock (_lock)
                session = _sessions.GetValueOrDefault(found.Mac);
            var connected = session?.Link?.IsConnected ?? false;
            if (session == null)
                continue;
            // For a port seen before, a meter is reconnected only if its link is down. For a newly
            // probed port it is connected unless already connected over USB, so a meter on Wi-Fi
            // moves to USB as soon as it is plugged in. Example: connected on Wi-Fi and freshly
            // probed, Kind is Wifi, so it connects.
            if (known ? !connected : session.Kind != LinkKind.Usb || !connected)
                await ConnectAsync(session, found with { Address = null }, ct);
        }
        if (changed)
            Changed?.Invoke();
    }

    private async Task FindWifiAsync(CancellationToken ct)
    {
        var now = _time.GetUtcNow();
        List<Session> lost;
        // Sessions with no link, or down past their fallback time.
        lock (_lock)
            lost = _sessions.Values.Where(s => s.NeedsWifi(now)).ToList();
        if (lost.Count == 0)
            return;

        var stillLost = new List<Session>();
        foreach (var session in lost)
        {
            var lastIp = session.Meter.LastIp;
            // One direct probe of the last IP per outage; TriedLastIp is reset only once NeedsWifi
            // sees the link connected again.
            if (lastIp != null && !session.TriedLastIp)
            {
                session.TriedLastIp = true;
                var found = await _locator.ProbeWifiAsync(lastIp, ct);
                // A reply from another MAC at that IP falls through to browsing.
                if (found != null && Same(found.Mac, session.Meter.Mac))
                {
                    // Nothing is done when the session is already on that Wi-Fi host and port.
                    if (!session.IsOn(found.Address))
                        await ConnectAsync(session, found with { Port = null }, ct);
                    continue;
                }
            }
            stillLost.Add(session);
        }
        // One browse per BrowseInterval across all sessions. Example: browse at 0 s, sessions lost
        // at 10 s and 25 s wait, and the one at 30 s browses again.
        if (stillLost.Count == 0 || now - _lastBrowse < BrowseInterval)
            return;

        // Written outside the lock; only the search holding _maintain reads or writes it.
        _lastBrowse = now;
        var announced = await _locator.BrowseWifiAsync(ct);
        foreach (var session in stillLost)
        {
            var found = announced.FirstOrDefault(m => Same(m.Mac, session.Meter.Mac));
            if (found != null && !session.IsOn(found.Address))
                await ConnectAsync(session, found with { Port = null }, ct);
        }
    }

    private async Task ConnectAsync(Session session, DiscoveredMeter found, CancellationToken ct)
    {
        var link = _locator.CreateLink(found);
        var driver = new MeterDriver(link, _time, _delay);
        var mac = session.Meter.Mac;
        // A level picked on the meter stops any effect and preview without awaiting them, then
        // reports the MAC, level, touched preset and the touch, or a default touch when none was
        // recorded.
        driver.ManualLevelRequested += level =>
        {
            _ = CancelEffectAsync();
            if (IsPreviewing)
                _ = EndPreviewAsync();
            ManualLevelRequested?.Invoke(mac, level, driver.LastTouchPreset, driver.LastTouch.GetValueOrDefault());
        };
        driver.ConnectionChanged += connected =>
        {
            // Only the session's down time changes; Changed lets views pick up the new state.
            session.OnConnection(connected, _time.GetUtcNow());
            Changed?.Invoke();
        };

        // The meter may have been forgotten or unclaimed while it was being probed: then the new
        // driver and its link go. The check and the swap share the lock, so a forget can't come
        // between them.
        MeterDriver? previous = null;
        bool claimed;
        lock (_lock)
        {
            claimed = _sessions.ContainsKey(mac);
            if (claimed)
                previous = session.Swap(driver, link, found, _time.GetUtcNow());
        }
        if (!claimed)
        {
            await driver.DisposeAsync();
            return;
        }
        if (previous != null)
            await previous.DisposeAsync();
        // Start errors of the kinds SafeAsync swallows are ignored, and presets and state are
        // still sent.
        await SafeAsync(() => driver.StartAsync(ct));
        await SyncPresetsAsync(session, ct);

        Status? desired;
        int? cap;
        JsonObject? overlay;
        lock (_lock)
        {
            // Read after start and preset sync, so a status, cap or overlay changed during the
            // connect is the one sent.
            desired = _desired;
            cap = _brightnessCap;
            overlay = OverlayFor(session.Layout);
        }
        await SafeAsync(() => driver.SetBrightnessCapAsync(cap, ct));
        if (desired is Status status)
            await SafeAsync(() => driver.ApplyAsync(status, overlay, ct));

        // The IP is the found address's host, with its port when not the scheme default; for a USB
        // find, the IP the meter reported; otherwise null.
        var ip = found.Address != null ? AddressText(found.Address)
            : found.PreferredLink == LinkKind.Usb ? found.Info.Ip : null;
        var port = found.Port;
        // && binds tighter than ||, so a new IP or a new port is enough: an unchanged IP with a
        // new port still counts.
        if (ip != null && ip != session.Meter.LastIp || port != null && port != session.Meter.LastPort)
        {
            // A null value keeps the old one; the entry record is replaced as a whole.
            session.Meter = session.Meter with
            {
                LastIp = ip ?? session.Meter.LastIp,
                LastPort = port ?? session.Meter.LastPort,
            };
            AddressLearned?.Invoke(mac, ip, port);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// No overlay unless one is set and the layout is known.
    /// </summary>
    private JsonObject? OverlayFor(MeterLayout? layout) =>
        _lipOverlay is Rgb color && layout != null ? PluginEffects.LipOverlay(layout, color) : null;

    /// <summary>
    /// Each edition's fingerprint is built once per look; with no look set it is null, and the
    /// view's presets flag becomes null.
    /// </summary>
    private string? HashFor(MeterLayout layout)
    {
        if (_look == null)
            return null;
        if (!_lookHashes.TryGetValue(layout.Edition, out var hash))
            _lookHashes[layout.Edition] = hash = PresetWriter.Fingerprint(PresetWriter.Build(layout, _look));
        return hash;
    }

    /// <summary>
    /// A URI on its scheme's default port gives just the host; any other port gives host:port.
    /// </summary>
    public static string AddressText(Uri address) =>
        address.IsDefaultPort ? address.Host : address.Authority;

    private static bool Same(string a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only these three exception kinds are swallowed; any other leaves through Task.WhenAll after
    /// the remaining drivers finish.
    /// </summary>
    private static async Task SafeAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (Exception e) when (e is ObjectDisposedException or MeterLinkException or OperationCanceledException) { }
    }

    /// <summary>
    /// Handle from SuspendUsbAsync; USB search resumes on the next tick once every handle is
    /// disposed.
    /// </summary>
    private sealed class Resumer : IAsyncDisposable
    {
        private readonly MeterHub _hub;

        public Resumer(MeterHub hub)
        {
            _hub = hub;
        }

        public ValueTask DisposeAsync()
        {
            Interlocked.Decrement(ref _hub._usbSuspended);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// Per-meter state; its own lock guards the link fields and outage times, while the hub lock
    /// guards which sessions exist.
    /// </summary>
    private sealed class Session
    {
        private readonly object _lock = new();
        /// <summary>
        /// When the current driver, or the session itself, began; an outage with no drop recorded
        /// is measured from here.
        /// </summary>
        private DateTimeOffset _startedAt;
        /// <summary>
        /// First drop since the last connect; null while connected or before any connect.
        /// </summary>
        private DateTimeOffset? _downSince;

        public Session(MeterEntry meter, DateTimeOffset startedAt)
        {
            Meter = meter;
            _startedAt = startedAt;
        }

        public MeterEntry Meter { get; set; }
        public MeterDriver? Driver { get; private set; }
        public IMeterLink? Link { get; private set; }
        public LinkKind? Kind { get; private set; }
        public Uri? Address { get; private set; }
        public string? Port { get; private set; }
        public MeterInfo? Info { get; private set; }
        public bool TriedLastIp { get; set; }
        public DateTimeOffset? PresetFailedAt { get; set; }
        public SemaphoreSlim Writing { get; } = new(1, 1);

        /// <summary>
        /// The claimed entry's edition is used unless it is default, then the edition the meter
        /// reported, then default.
        /// </summary>
        public MeterLayout? Layout =>
            MeterLayout.For(Meter.Edition != default ? Meter.Edition : Info?.Edition ?? default);

        /// <summary>
        /// Resets both times, so the new driver gets a full grace and fallback period.
        /// </summary>
        public MeterDriver? Swap(MeterDriver driver, IMeterLink link, DiscoveredMeter found, DateTimeOffset now)
        {
            lock (_lock)
            {
                var previous = Driver;
                Driver = driver;
                Link = link;
                Kind = found.PreferredLink;
                Address = found.Address;
                Port = found.Port;
                Info = found.Info;
                _startedAt = now;
                _downSince = null;
                return previous;
            }
        }

        /// <summary>
        /// ??= keeps the first drop, so repeated disconnect events don't push the outage start
        /// later.
        /// </summary>
        public void OnConnection(bool connected, DateTimeOffset now)
        {
            lock (_lock)
            {
                if (connected)
                    _downSince = null;
                else
                    _downSince ??= now;
            }
        }

        /// <summary>
        /// Only a Wi-Fi link matches; a USB session never does, so any Wi-Fi find for it leads to a
        /// connect.
        /// </summary>
        public bool IsOn(Uri? address) =>
            Kind == LinkKind.Wifi && Address != null && address != null
            && Address.Host == address.Host && Address.Port == address.Port;

        /// <summary>
        /// No link at all needs Wi-Fi at once. Example: a USB link dropped at 0 s needs it from 10
        /// s, a Wi-Fi link from 30 s, and a driver that never connected counts from its start time.
        /// </summary>
        public bool NeedsWifi(DateTimeOffset now)
        {
            lock (_lock)
            {
                if (Link == null)
                    return true;
                if (Link.IsConnected)
                {
                    TriedLastIp = false;
                    return false;
                }
                var down = now - (_downSince ?? _startedAt);
                return Kind == LinkKind.Usb ? down >= UsbFallback : down >= WifiRelook;
            }
        }

        /// <summary>
        /// The hash is computed before taking the session lock.
        /// </summary>
        public MeterView View(DateTimeOffset now, Status? desired, Func<MeterLayout, string?> hashFor)
        {
            var layout = Layout;
            var hash = layout != null ? hashFor(layout) : null;
            bool? presetsCurrent = hash != null ? Meter.PresetsHash == hash : null;
            lock (_lock)
            {
                var connected = Link?.IsConnected ?? false;
                // Connecting only within ConnectGrace of the start and before any drop: started 5
                // s ago and never dropped is Connecting; one drop makes it Offline at once.
                var connection = connected ? MeterConnection.Connected
                    : now - _startedAt < ConnectGrace && _downSince == null ? MeterConnection.Connecting
                    : MeterConnection.Offline;
                var edition = Meter.Edition != default ? Meter.Edition : Info?.Edition ?? default;
                DateTimeOffset? since = connection == MeterConnection.Offline ? _downSince ?? _startedAt : null;
                // The live address, else the IP a USB meter reported, else the last IP on record.
                var address = Address != null ? AddressText(Address)
                    : Kind == LinkKind.Usb && Info != null ? Info.Ip : Meter.LastIp;
                // The last port shows only when there is no link at all, since Kind is null only
                // then.
                var port = Port ?? (Kind == null ? Meter.LastPort : null);
                return new MeterView(
                    Meter.Mac,
                    edition,
                    connection,
                    since,
                    Kind,
                    address,
                    port,
                    Info?.Version,
                    connected ? desired : null,
                    Kind == LinkKind.Wifi ? Info?.Signal : null,
                    presetsCurrent);
            }
        }

        /// <summary>
        /// Fields clear under the lock and the driver is disposed after it; _startedAt is kept, and
        /// with no link NeedsWifi returns true at once. The session stays usable for a later
        /// ConnectAsync.
        /// </summary>
        public async Task DisposeDriverAsync()
        {
            MeterDriver? driver;
            lock (_lock)
            {
                driver = Driver;
                Driver = null;
                Link = null;
                Kind = null;
                Address = null;
                Port = null;
                _downSince = null;
            }
            if (driver != null)
                await driver.DisposeAsync();
        }
    }
}
