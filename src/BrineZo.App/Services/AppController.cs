using System.Text.Json;
using BrineZo.App.Plugins;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Core.Wled;
using BrineZo.Meters;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Services;

/// <summary>
/// Joins the program's parts: what the sources report goes into the status engine, the engine's
/// verdict (after the night schedule) goes to the meters, and every change is published as an
/// <see cref="AppSnapshot"/>. It owns the settings in memory and saves them, and evaluates once a
/// second besides, so timed holds, the camera flash and the night schedule end on time.
/// </summary>
public sealed class AppController : IAsyncDisposable
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan SuspendTurnOff = TimeSpan.FromSeconds(2);

    private readonly SettingsStore _store;
    private readonly MeterHub _hub;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly WifiSetup _wifi;
    private readonly StatusEngine _engine;
    /// <summary>Guards the engine, the source states and the snapshot: none of them is thread-safe.</summary>
    private readonly object _lock = new();
    /// <summary>One settings change at a time, so two changes never build on the same old settings.</summary>
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    /// <summary>One evaluation at a time, so the meters get the verdicts in the order they were made.</summary>
    private readonly SemaphoreSlim _evaluateGate = new(1, 1);
    private readonly Dictionary<SourceKind, SourceState> _states = new();
    private readonly CancellationTokenSource _stop = new();
    private PluginApiState? _pluginApi;
    private volatile AppSettings _settings;
    private AppSnapshot _snapshot;
    /// <summary>What the meters were last sent; null sends again (at start, after sleep).</summary>
    private (Status Level, int? Cap, Rgb? Lip)? _sent;
    private Task? _ticking;
    private Task? _shutdown;
    private bool _wired;
    private volatile bool _suspended;
    private volatile bool _stopped;

    public AppController(SettingsStore store, MeterHub hub, TimeProvider time, ILogger<AppController> log,
        Func<string?>? channelSource = null, WifiSetup? wifi = null)
    {
        _store = store;
        _hub = hub;
        _time = time;
        _log = log;
        _wifi = wifi ?? new WifiSetup();
        var load = InstallChannel.Apply(store.Load(), channelSource?.Invoke());
        _log.LogInformation("Settings {Outcome} from {Path}", load.Outcome, store.FilePath);
        if (load.BadFilePath is { } bad) _log.LogWarning("Unreadable settings set aside as {BadFile}", bad);
        _settings = load.Settings;
        _engine = new StatusEngine(_settings.ToEngine(), time);
        lock (_lock) _snapshot = Evaluate(_settings).Snapshot;
    }

    public AppSettings Settings => _settings;

    public AppSnapshot Snapshot { get { lock (_lock) return _snapshot; } }

    /// <summary>The calendar events the calendar sources write; they reach the engine as SourceId.Calendar.</summary>
    public CalendarFeed Calendar { get; } = new();

    public MeterHub Meters => _hub;

    /// <summary>Raised after every change, possibly off the UI thread.</summary>
    public event Action<AppSnapshot>? SnapshotChanged;

    /// <summary>Raised with the saved settings after a change, and once at start (the sources start on it).</summary>
    public event Action<AppSettings>? SettingsChanged;

    /// <summary>A gesture on a meter's touch pad: "tap", "hold" or "double-tap".</summary>
    public event Action<string>? MeterTouched;

    /// <summary>The engine's recent decisions, oldest first.</summary>
    public IReadOnlyList<string> EngineTrace() => _engine.Trace.Lines();

    /// <summary>Hands the settings to the meters, starts the sources (through <see cref="SettingsChanged"/>)
    /// and the once-a-second tick. <paramref name="wireUpHandlers"/> false leaves the meters' and the
    /// calendar's events unheard.</summary>
    public async Task StartAsync(bool wireUpHandlers = true, CancellationToken ct = default)
    {
        var settings = _settings;
        await _hub.SetMetersAsync(settings.Meters);
        await _hub.SetLookAsync(settings.Look.ToLook(settings.Labels), ct);
        if (wireUpHandlers && !_wired)
        {
            _wired = true;
            _hub.Changed += Publish;
            _hub.ManualLevelRequested += OnManualLevelRequested;
            _hub.PresetsWritten += OnPresetsWritten;
            _hub.AddressLearned += OnAddressLearned;
            Calendar.Changed += OnCalendarChanged;
        }
        SettingsChanged?.Invoke(settings);
        await EvaluateAsync(ct);
        _ticking ??= TickLoopAsync(_stop.Token);
    }

    /// <summary>One pass of the tick: the status evaluated and sent, then the meters' upkeep
    /// (heartbeats, finding meters, preset sync).</summary>
    public async Task TickAsync(CancellationToken ct = default)
    {
        await EvaluateAsync(ct);
        if (!_stopped && !_suspended) await _hub.TickAsync(ct);
    }

    /// <summary>Replaces one source's active signals.</summary>
    public Task ReportAsync(SourceId source, IReadOnlyCollection<string> active)
    {
        lock (_lock) _engine.Report(source, active);
        return EvaluateAsync();
    }

    public Task ClearSourceAsync(SourceId source)
    {
        lock (_lock) _engine.ClearSource(source);
        return EvaluateAsync();
    }

    /// <summary>Holds a level by hand (the tray, the flyout); lifts a pause.</summary>
    public Task SetManualAsync(Status level)
    {
        lock (_lock) _engine.SetManual(level, _time.GetUtcNow());
        return EvaluateAsync();
    }

    /// <summary>Ends a hold and a pause: the sources decide again.</summary>
    public Task ResumeAutomaticAsync()
    {
        lock (_lock)
        {
            _engine.Resume();
            _engine.ResumeSyncing();
        }
        return EvaluateAsync();
    }

    /// <summary>Pauses syncing (the meters show off) or lifts the pause.</summary>
    public Task SetPausedAsync(bool paused)
    {
        lock (_lock)
        {
            if (paused) _engine.Pause();
            else _engine.ResumeSyncing();
        }
        return EvaluateAsync();
    }

    public void SetSourceState(SourceState state)
    {
        lock (_lock) _states[state.Kind] = state;
        Publish();
    }

    public void RemoveSourceState(SourceKind kind)
    {
        lock (_lock) _states.Remove(kind);
        Publish();
    }

    public void SetPluginApiState(PluginApiState state)
    {
        lock (_lock) _pluginApi = state;
        Publish();
    }

    /// <summary>
    /// Changes the settings: <paramref name="change"/> gets the current ones and returns the new
    /// ones (the same, or equal, ones: nothing is saved). The saved settings reach the engine,
    /// the meters (their list, and their look only when it changed: a new look rewrites every
    /// meter's presets) and, through <see cref="SettingsChanged"/>, the sources and plugins.
    /// </summary>
    public async Task UpdateSettingsAsync(Func<AppSettings, AppSettings> change)
    {
        AppSettings saved;
        await _settingsGate.WaitAsync();
        try
        {
            var current = _settings;
            var next = change(current);
            if (next == current) return;
            try { saved = _store.Save(next); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                _log.LogError(e, "Settings couldn't be saved; they hold until the program ends");
                saved = SettingsNormalizer.Normalize(next);
            }
            _settings = saved;
            lock (_lock) _engine.Settings = saved.ToEngine();
            if (!Same(saved.Meters, current.Meters)) await _hub.SetMetersAsync(saved.Meters);
            if (!Same(saved.Look, current.Look) || !Same(saved.Labels, current.Labels))
                await _hub.SetLookAsync(saved.Look.ToLook(saved.Labels));
        }
        finally { _settingsGate.Release(); }
        SettingsChanged?.Invoke(saved);
        await EvaluateAsync();
    }

    /// <summary>Claims a meter, or updates the claimed one with its MAC.</summary>
    public Task AddMeterAsync(MeterEntry meter) => UpdateSettingsAsync(s => s with
    {
        Meters = s.Meters.Any(m => m.Mac == meter.Mac)
            ? s.Meters.Select(m => m.Mac == meter.Mac ? meter : m).ToList()
            : [.. s.Meters, meter],
    });

    /// <summary>Shows a plugin's effect on the meters over what they show, unless the meters are
    /// paused, flashing, off, or already showing an effect.</summary>
    public async Task<AlertOutcome> ShowAlertAsync(PluginEffect effect, Rgb? color, TimeSpan duration)
    {
        var s = Snapshot;
        if (s.Why.Mode == EngineMode.Paused) return AlertOutcome.Paused;
        if (s.Why.Shown == Status.Camera) return AlertOutcome.Flash;
        if (s.Why.Shown == Status.Off || s.Night.Effect.MeterOff || !_hub.AnyConnected || _stopped || _suspended) return AlertOutcome.Off;
        var shown = await _hub.ShowEffectAsync((layout, look, current, cap) =>
            PluginEffects.State(layout, look, current, effect, color, cap), duration);
        return shown ? AlertOutcome.Shown : AlertOutcome.Busy;
    }

    /// <summary>Gives a meter on USB a Wi-Fi network over Improv; the hub lets go of its port meanwhile.</summary>
    public async Task<WifiSetupResult> ProvisionWifiAsync(string mac, string ssid, string password)
    {
        if (_hub.Views.FirstOrDefault(v => v.Mac == mac && v.Link == LinkKind.Usb) is not { Port: { Length: > 0 } port })
            return new WifiSetupResult(WifiSetupOutcome.NoAnswer);
        WifiSetupResult result;
        await using (await _hub.SuspendUsbAsync())
            result = await _wifi.ProvisionAsync(port, ssid, password);
        _log.LogInformation("Wi-Fi setup of meter {Meter}: {Outcome}", mac[^4..], result.Outcome);
        return result;
    }

    /// <summary>Sleep: the tick rests and the meters go off (within about two seconds).</summary>
    public async Task SuspendAsync()
    {
        _suspended = true;
        _log.LogInformation("Suspending");
        await _hub.TurnOffAllAsync(SuspendTurnOff);
    }

    /// <summary>Wake: the meters are looked for again and shown the current status.</summary>
    public async Task ResumeFromSleepAsync()
    {
        _suspended = false;
        _sent = null;
        _log.LogInformation("Resumed from sleep");
        try { await _hub.TickAsync(_stop.Token); }
        catch (Exception e) when (e is not OperationCanceledException) { _log.LogWarning(e, "Meter upkeep after wake"); }
        await EvaluateAsync();
    }

    /// <summary>Stops the tick and turns the meters off. The first call does the work and says
    /// why in the log; later calls get the same task. Never throws.</summary>
    public Task ShutdownAsync(string reason, TimeSpan timeout)
    {
        lock (_stop) return _shutdown ??= ShutdownCoreAsync(reason, timeout);
    }

    private async Task ShutdownCoreAsync(string reason, TimeSpan timeout)
    {
        _log.LogInformation("Shutting down: {Reason}", reason);
        _stopped = true;
        _stop.Cancel();
        try
        {
            // An evaluation already sending its verdict finishes first, so it can't light a meter
            // after they have been turned off.
            if (await _evaluateGate.WaitAsync(timeout)) _evaluateGate.Release();
            await _hub.TurnOffAllAsync(timeout);
        }
        catch (Exception e)
        {
            _log.LogWarning(e, "Turning the meters off at shutdown failed");
        }
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync("closing", SuspendTurnOff);
        if (_wired)
        {
            _hub.Changed -= Publish;
            _hub.ManualLevelRequested -= OnManualLevelRequested;
            _hub.PresetsWritten -= OnPresetsWritten;
            _hub.AddressLearned -= OnAddressLearned;
            Calendar.Changed -= OnCalendarChanged;
        }
        if (_ticking is not null) await _ticking;
    }

    private async Task TickLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TickInterval, _time);
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                if (_suspended) continue;
                try { await TickAsync(ct); }
                catch (Exception e) when (e is not OperationCanceledException) { _log.LogWarning(e, "Tick failed"); }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The engine's verdict for now, after the night schedule, sent to the meters when it changed
    /// and published. The tick sends nothing new, so a meter keeps what it shows meanwhile (the
    /// flash to find it); one that connects gets the hub's status. While suspended or shut down
    /// the meters are left as they are.
    /// </summary>
    private async Task EvaluateAsync(CancellationToken ct = default)
    {
        AppSnapshot snapshot;
        await _evaluateGate.WaitAsync(ct);
        try
        {
            var settings = _settings;
            (Status level, int? cap, Rgb? lip) send;
            lock (_lock) (snapshot, send) = Evaluate(settings);
            if (!_stopped && !_suspended && send != _sent)
            {
                await _hub.SetBrightnessCapAsync(send.cap, ct);
                await _hub.ApplyAsync(send.level, send.lip, ct);
                _sent = send;
            }
            // Built again after sending, so the meters' views say what they now show.
            lock (_lock) snapshot = _snapshot = snapshot with { Meters = _hub.Views, HasMeter = _hub.AnyConnected };
        }
        finally { _evaluateGate.Release(); }
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>One evaluation under the lock: the calendar into the engine, the engine's
    /// explanation recorded, and what the meters are to show.</summary>
    private (AppSnapshot Snapshot, (Status Level, int? Cap, Rgb? Lip) Send) Evaluate(AppSettings settings)
    {
        var now = _time.GetUtcNow();
        if (Calendar.HasProviders) _engine.Report(SourceId.Calendar, Calendar.Evaluate(now, settings.ToCalendarRules()).Signals);
        else _engine.ClearSource(SourceId.Calendar);
        var why = _engine.Explain(now);
        var local = _time.GetLocalNow();
        var night = NightSchedule.Effect(settings.Look.Night, TimeOnly.FromDateTime(local.DateTime), settings.Look.BrightnessPercent);
        _engine.Trace.Record(now, why, night);
        DateTimeOffset? until = night.Active
            ? local + (NightSchedule.EndsAt(settings.Look.Night, local.DateTime) - local.DateTime)
            : null;

        // While an agent works, the light along the bottom can show the AI colour (not over the flash).
        var agents = settings.Sources.Agents;
        Rgb? lip = agents is { Enabled: true, Stack: AgentStack.Lip } && why.Shown != Status.Camera
            && why.Sources.Any(s => s.Source == SourceId.Agents && s.Signals.Any(x => x.Name.StartsWith("Working", StringComparison.Ordinal)))
            ? agents.AiColor
            : null;

        var snapshot = new AppSnapshot(now, why, settings, _hub.Views, _states.OrderBy(s => s.Key).Select(s => s.Value).ToList(),
            settings.Labels.ToLabels(), settings.Look, new NightState(night.Active, night.Action, until, night),
            _hub.AnyConnected, _pluginApi);
        return (snapshot, (night.MeterOff ? Status.Off : why.Shown, night.Active && !night.MeterOff ? night.BrightnessPercent : null, lip));
    }

    /// <summary>The last verdict with the meters', the sources' and the plugin API's news; the
    /// meters aren't sent anything (sending raises the hub's Changed, which lands here).</summary>
    private void Publish()
    {
        AppSnapshot snapshot;
        lock (_lock)
        {
            snapshot = _snapshot = _snapshot with
            {
                At = _time.GetUtcNow(),
                Meters = _hub.Views,
                HasMeter = _hub.AnyConnected,
                Sources = _states.OrderBy(s => s.Key).Select(s => s.Value).ToList(),
                PluginApi = _pluginApi,
            };
        }
        SnapshotChanged?.Invoke(snapshot);
    }

    /// <summary>A level picked on the meter's touch pad: held like one picked in the tray.</summary>
    private async void OnManualLevelRequested(string mac, Status level, int preset, MeterTouch touch)
    {
        try
        {
            _log.LogInformation("Meter {Meter} asked for {Level} ({Touch})", mac[^4..], level, touch);
            await SetManualAsync(level);
            var gesture = touch switch
            {
                MeterTouch.Tap => "tap",
                MeterTouch.Hold => "hold",
                MeterTouch.DoubleTap => "double-tap",
                _ => null,
            };
            if (gesture is not null) MeterTouched?.Invoke(gesture);
        }
        catch (Exception e) { _log.LogWarning(e, "A level from the meter wasn't applied"); }
    }

    private void OnPresetsWritten(string mac, string hash) =>
        _ = SaveMeterAsync(mac, m => m with { PresetsHash = hash });

    private void OnAddressLearned(string mac, string? ip, string? port) =>
        _ = SaveMeterAsync(mac, m => m with { LastIp = ip ?? m.LastIp, LastPort = port ?? m.LastPort });

    private async Task SaveMeterAsync(string mac, Func<MeterEntry, MeterEntry> change)
    {
        try
        {
            await UpdateSettingsAsync(s => s.Meters.Any(m => m.Mac == mac)
                ? s with { Meters = s.Meters.Select(m => m.Mac == mac ? change(m) : m).ToList() }
                : s);
        }
        catch (Exception e) { _log.LogWarning(e, "Meter {Meter} not saved", mac[^4..]); }
    }

    private async void OnCalendarChanged()
    {
        try { await EvaluateAsync(_stop.Token); }
        catch (OperationCanceledException) { }
        catch (Exception e) { _log.LogWarning(e, "Calendar change not evaluated"); }
    }

    /// <summary>Settings sections compared by value: their lists compare by reference as records.</summary>
    private static bool Same<T>(T a, T b) =>
        JsonSerializer.Serialize(a, SettingsJson.Options) == JsonSerializer.Serialize(b, SettingsJson.Options);
}
