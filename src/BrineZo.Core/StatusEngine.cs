namespace BrineZo.Core;

/// <summary>
/// The combine layer: collects per-source active signal NAMES, resolves
/// them through the LevelMap and combines them into one status, with a Manual hold as an
/// override kept per HoldMode.
/// Timekeeping is the TimeProvider's, reports are "this source says its active names are
/// N now", and the caller owns polling (the app runs <see cref="Evaluate"/> on its tick).
/// </summary>
public sealed class StatusEngine
{
    /// <summary>Signals that involve a camera needing a bright face flash.</summary>
    public static IReadOnlyList<SignalKey> CameraSignals { get; } =
        [Signal.CameraInUse, Signal.TeamsLocal.CameraOn];

    // Hold end instants run on the engine's own clock, independent of the manual hold's:
    // turning the flash on or off must not move the Status lamp's deadline.
    private long? _cameraSince;
    private bool _cameraRestarted;        // camera signals came back since the last evaluation
    private long? _manualFlashAt;
    private ManualHold? _beforeFlash;     // the Manual caption in place before the flash took over

    private readonly Dictionary<SourceId, IReadOnlySet<string>> _reports = new();
    private ManualHold _manual = new();

    /// <summary>Recent decisions, kept in a ring for a viewer.</summary>
    public DecisionTrace Trace { get; } = new(DecisionTrace.DefaultCapacity);

    public StatusEngine(EngineSettings? settings = null, TimeProvider? clock = null)
    {
        _settings = settings ?? new EngineSettings();
        _clock = clock ?? TimeProvider.System;
        ApplyHoldSettings();
    }

    private EngineSettings _settings;
    private readonly TimeProvider _clock;

    public EngineSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            ApplyHoldSettings();    // the hold is a projection of its Settings pair
        }
    }

    /// <summary>True while a manual status holds the display.</summary>
    public bool IsManualHolding => _manual.IsHolding;

    /// <summary>True while the Status surface is paused from the menu:
    /// Evaluate shows Off/Paused.</summary>
    public bool IsPaused { get; private set; }

    /// <summary>
    /// Replace one source's whole report with the names it says are active now.
    /// </summary>
    public void Report(SourceId source, IEnumerable<string> activeSignals)
    {
        // The count is taken before the report is replaced, so only a move from no flashing camera
        // signals to some marks a restart; a source that keeps reporting its camera signal never
        // restarts the flash.
        var was = FlashingCameraSignals().Count;
        _reports[source] = activeSignals.ToHashSet(StringComparer.Ordinal);
        if (was == 0 && FlashingCameraSignals().Count > 0)
            _cameraRestarted = true;    // the lapse boundary: flash starts clean on the first real cycle
    }

    /// <summary>Forget a source that is gone — a quit adapter.</summary>
    public void ClearSource(SourceId source) => _reports.Remove(source);

    /// <summary>
    /// Hold a Manual status. Choosing Camera also starts the manual flash
    /// when one is configured.
    /// </summary>
    public void SetManual(Status status, DateTimeOffset now)
    {
        IsPaused = false;
        // the status baseline must not count the very flash it is about to start
        var baseline = _manual.Copy();
        // If a Camera flash is already running, the remembered pre-flash hold is kept rather than
        // overwritten by a Camera hold.
        var wasFlashing = _manualFlashAt.HasValue && _manual.Held == Status.Camera;
        // The hold is set against the combine without camera clamping, so the camera flash's own
        // Camera status never feeds the manual baseline.
        _manual.Set(status, Combine(_settings.Map, cameraSignals: null).WithoutCamera, now);
        if (status == Status.Camera && _settings.ManualFlashFor is not null)
        {
            if (!wasFlashing) _beforeFlash = baseline;
            // Picking Camera again while flashing restarts the manual flash's clock but keeps its
            // baseline.
            _manualFlashAt = _clock.GetTimestamp();
        }
        else EndManualFlash();
    }

    /// <summary>Discard the manual hold and any manual flash.</summary>
    public void Resume()
    {
        _manual.Clear();
        // Clearing here means Explain never restores a stale pre-flash hold after a resume.
        EndManualFlash();           // a held flash rode on the manual hold's death and ends here
    }

    /// <summary>Pause the Status surface: the manual hold is discarded and Off is shown.</summary>
    public void Pause()
    {
        IsPaused = true;
        _manual.Clear();
        EndManualFlash();
    }

    /// <summary>Lift the pause without touching anything else.</summary>
    public void ResumeSyncing() => IsPaused = false;

    /// <summary>The resolved status for <paramref name="now"/>'s instant.</summary>
    public Status Evaluate(DateTimeOffset now) => Explain(now).Shown;

    /// <summary>Everything an Evaluate says about why. Also advances the flash timers.</summary>
    public Explanation Explain(DateTimeOffset now)
    {
        var flashing = FlashingCameraSignals();
        // A poll lapse is the boundary of one continuous camera problem: the
        // next cycle starts the flash over instead of finishing the one before the lapse.
        if (flashing.Count == 0)
            _cameraSince = null;
        else if (_cameraSince is null || _cameraRestarted)
            _cameraSince = _clock.GetTimestamp();
        // The restart flag is consumed by this evaluation only; the next one keeps the same start
        // unless Report sets it again.
        _cameraRestarted = false;

        // Positive while the camera flash still runs, zero or negative once it is over; null when
        // no camera is flashing or no flash length is set.
        var cameraRemaining = _cameraSince is { } since && _settings.CameraFlashFor is { } total
            ? total - _clock.GetElapsedTime(since)
            : (TimeSpan?)null;
        var flashOver = cameraRemaining is { } e && e <= TimeSpan.Zero;

        // Once the flash has run out, every source's camera signals clamp at the after-flash level.
        var map = flashOver
            ? flashing.Aggregate(_settings.Map, (m, key) => m.With(key, _settings.AfterCameraFlash))
            : _settings.Map;

        // Only after the flash are the camera keys passed on; before that the combine sees them as
        // plain Camera.
        var combine = Combine(map, flashOver ? flashing.ToHashSet() : null);

        // A manual flash ends when the Camera hold is gone; at its deadline the Manual
        // caption in place before the flash comes back.
        if (_manualFlashAt is { } mStart)
        {
            if (_manual.Held == Status.Camera && _settings.ManualFlashFor is { } mTotal)
            {
                if (_clock.GetElapsedTime(mStart) >= mTotal)
                {
                    // Restoring the hold replaces its Mode and Duration with the copy's, so the
                    // current Settings pair is applied again straight after.
                    _manual = _beforeFlash ?? new ManualHold();   // back to the Manual caption in place before
                    ApplyHoldSettings();
                    EndManualFlash();
                }
            }
            else EndManualFlash();
        }

        // A Manual status that is not Camera ends the manual flash.
        var manualStatus = _manual.Current(combine.WithoutCamera, now);
        // Checked after the deadline restore, so a restored non-Camera hold also clears the flash
        // state.
        if (manualStatus != Status.Camera)
            EndManualFlash();
        var manualRemaining = _manualFlashAt is { } ms && _settings.ManualFlashFor is { } mt
            ? mt - _clock.GetElapsedTime(ms)
            : (TimeSpan?)null;

        // Sources missing from the ranking get index -1 and sort ahead of every ranked source.
        var order = Combiner.Order(_settings.Ranking).ToList();

        // who said what, ordered by source rank, names in ordinal order
        var sources = _reports.OrderBy(r => order.IndexOf(r.Key)).Select(r =>
        {
            var resolved = r.Value.Order(StringComparer.Ordinal)
                .Select(name => new ActiveSignal(name, map.Resolve(new SignalKey(r.Key, name))))
                .ToList();
            var levels = resolved.Where(s => s.Level is not null).Select(s => s.Level!.Value).ToList();
            // The last field is the winner mark; every row starts unmarked and at most one is set
            // below.
            return new SourceExplanation(r.Key, resolved, levels.Count == 0 ? null : levels.Max(), false);
        }).ToList();

        var first = sources.FirstOrDefault(s => s.Level is not null);
        // After the flash, HighestWins always lets the clamped camera through, while Ranked only
        // does when the top-ranked deciding source is the one with the flashing camera.
        var winsTheCamera = combine.Auto == Status.Camera ||
            (flashOver && (_settings.CombineMode == CombineMode.HighestWins ||
             first is not null && first.Signals.Any(s => flashing.Contains(new SignalKey(first.Source, s.Name)))));

        // One camera, one voice: a Manual hold at least as urgent still wins.
        if (winsTheCamera && combine.Auto != Status.Camera &&
            manualStatus is { } manual && combine.Auto <= manual)
            winsTheCamera = false;

        Status shown;
        EngineMode mode;
        Status? winningLevel = null;
        if (IsPaused)
        {
            shown = Status.Off;
            mode = EngineMode.Paused;    // the Off is the mute sentinel, not a verdict
        }
        else if (winsTheCamera && combine.Auto is { } auto)
        {
            shown = auto;
            mode = manualStatus is null ? EngineMode.Automatic : EngineMode.CameraOverManual;
            winningLevel = auto;
        }
        else if (manualStatus is { } held)
        {
            shown = held;
            mode = EngineMode.Manual;
        }
        else
        {
            // A null Auto shows the default Status while winningLevel stays null, so no row is
            // marked.
            shown = combine.Auto.GetValueOrDefault();     // combine.Auto itself is null when every source is undecided
            mode = EngineMode.Automatic;
            winningLevel = combine.Auto;
        }

        // the winner is the row the combine actually listened to at firstPresent — marked by
        // identity, not value, so a ranked runner-up at the same level never steals it
        if (winningLevel is not null)
        {
            // Ranked marks the first deciding source; HighestWins marks the first at the winning
            // level. If no row matches, nothing is marked.
            var top = _settings.CombineMode == CombineMode.Ranked
                ? sources.FindIndex(s => s.Level is not null)
                : sources.FindIndex(s => s.Level == winningLevel);
            // A record copy is swapped in, so only the list entry carries Won.
            if (top >= 0)
                sources[top] = sources[top] with { Won = true };
        }

        // The next moment something changes on its own: the camera flash's end while it
        // still runs, and the manual flash's end.
        var nextTransition = new[] { flashOver ? null : cameraRemaining, manualRemaining }
            .Where(t => t is not null).Min();

        // While paused the held status is reported as null, though Pause has already cleared it.
        return new Explanation(
            shown, mode, IsPaused ? null : _manual.Held, _settings.HoldMode, _manual.EndsAt,
            _settings.CombineMode, sources)
        {
            FlashEndsAt = nextTransition is { } next ? now + next : null,
            CameraOn = flashing.Count > 0,
        };
    }

    /// <summary>Resolve every source's active set through the map and combine.</summary>
    private CombineResult Combine(LevelMap map, IReadOnlySet<SignalKey>? cameraSignals) =>
        Combiner.Combine(
            _reports.SelectMany(r => r.Value.Select(name => new SignalKey(r.Key, name))),
            map, _settings.CombineMode, _settings.Ranking, cameraSignals);

    /// <summary>Camera signals reported as active and still mapped to Camera (the sources are authoritative, by name).</summary>
    private List<SignalKey> FlashingCameraSignals() =>
        CameraSignals.Where(k =>
            _reports.TryGetValue(k.Source, out var active) && active.Contains(k.Name)
            && _settings.Map.Resolve(k) == Status.Camera).ToList();

    private void EndManualFlash()
    {
        _manualFlashAt = null;
        _beforeFlash = null;
    }

    /// <summary>Keep the hold's mode/duration straight against whichever way Settings is pointing (one pair).</summary>
    private void ApplyHoldSettings()
    {
        _manual.Mode = _settings.HoldMode;
        _manual.Duration = _settings.HoldDuration;
    }
}
