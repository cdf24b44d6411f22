namespace BrineZo.Core.Wled;

/// <summary>
/// Maps a reported WLED preset to the intended status. The host echoes presets we sent
/// ourselves; those echoes must not be reported as an external change.
/// </summary>
public sealed class TapDetector
{
    /// <summary>Longest wait for a sent preset's echo.</summary>
    public static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(10);

    /// <summary>Minimum gap between accepted hold reports, so a slow release can't fire twice.</summary>
    public static readonly TimeSpan HoldRepeat = TimeSpan.FromSeconds(1.5);

    /// <summary>Grace window before a raw send, older unechoed sends than this are dropped
    /// once the raw run is over.</summary>
    public static readonly TimeSpan LateApply = TimeSpan.FromMilliseconds(1_300);
    /// <summary>
    /// This is WLED's "no preset" report. It also marks _pendingSent after a raw send, so a pending
    /// value of -1 is not a real preset.
    /// </summary>
    private const int NoPreset = -1;

    private Status? _shown;                 // level we last put on the device, if any
    private int? _lastReported;
    private int? _pendingSent;              // preset of the last send, until it's echoed or overtaken
    private DateTimeOffset? _rawSince;      // when the first raw send was noted
    private DateTimeOffset? _lastHold;      // last hold report, for HoldRepeat spacing
    private int? _lastPreset;               // last preset taken as the device's position
    private bool _raw;                      // the last send left the device without a preset
    private readonly List<SentPreset> _sent = [];

    private sealed class SentPreset(int preset, DateTimeOffset at)
    {
        public int Preset { get; } = preset;

        public DateTimeOffset At { get; } = at;

        public bool Echoed { get; set; }
    }

    /// <summary>The gesture of the last accepted report.</summary>
    public MeterTouch LastTouch { get; private set; }

    /// <summary>True while a sent preset awaits the host's echo.</summary>
    public bool AwaitingEcho => _pendingSent is not null and not NoPreset;

    /// <summary>
    /// We pushed this status to the device. Its echo must be absorbed, and this clears any
    /// raw state a previous send left behind.
    /// </summary>
    public void Sent(Status status, DateTimeOffset now)
    {
        _shown = status;
        _rawSince = null;
        _raw = false;
        if (Presets.For(status) is { } preset)
        {
            _sent.Add(new SentPreset(preset, now));
            _pendingSent = preset;
            _lastPreset = preset;
        }
    }

    /// <summary>We sent something that leaves the device without a preset (WLED then reports
    /// no preset). <paramref name="now"/> is kept as the start of the raw run unless one is
    /// already noted.</summary>
    public void SentRaw(DateTimeOffset? now = null)
    {
        _pendingSent = NoPreset;
        _rawSince ??= now;
        _raw = true;
    }

    /// <summary>
    /// Forget what the device reported and where it stood, e.g. after a reconnect. Sends stay
    /// until echoed or past <see cref="EchoWindow"/>: one made just before may still be reported.
    /// </summary>
    public void Forget()
    {
        _lastReported = null;
        _pendingSent = null;
        _rawSince = null;
        _lastPreset = null;
        _raw = false;
    }

    /// <summary>The status the device is known to be showing.</summary>
    public void Showing(Status status)
    {
        _shown = status;
    }

    /// <summary>
    /// Returns the new status a preset change means, or null when there isn't one (our own
    /// push echoed, a repeated report, a hold already counted, the first report, or a preset
    /// unknown to us). Non-null also records <see cref="LastTouch"/>.
    /// </summary>
    public Status? Observe(int preset, DateTimeOffset now)
    {
        // Sends older than EchoWindow are dropped first, so a very late echo gets reported as a
        // device change.
        _sent.RemoveAll(s => now - s.At > EchoWindow);

        // Every matching send is marked, including older duplicates of the same preset.
        foreach (var sent in _sent.Where(s => s.Preset == preset))
        {
            sent.Echoed = true;
        }
        // Repeated reports of the same preset are ignored before any state changes. A hold
        // re-report of 11 therefore never reaches the hold spacing below.
        if (_lastReported == preset)
        {
            return null;
        }

        // These values are captured before they are updated, because the step detection below
        // compares against the position before this report.
        var reportedBefore = _lastReported;
        var pending = _pendingSent;
        var previousPreset = _lastPreset;
        _lastReported = preset;
        if (_pendingSent == preset)
        {
            _pendingSent = null;
        }
        if (preset is not NoPreset
            && !(pending is not null and not NoPreset && pending != preset && _sent.Any(s => s.Preset == preset)))
        {
            // An echo of an earlier send while a later one is still pending doesn't move the
            // remembered position.
            _lastPreset = preset;
        }
        // LateApply keeps sends made just before the raw run, since they may still echo after it.
        if (preset is NoPreset && pending is NoPreset)
        {
            // The raw send applied: drop echoed sends and those from before the raw run.
            _sent.RemoveAll(s => s.Echoed || _rawSince is not { } since || s.At <= since - LateApply);
        }
        // The spacing check runs before the echo check. A hold inside HoldRepeat is swallowed even
        // if it would otherwise count as a change.
        if (preset is Presets.FreeHold)
        {
            // The firmware re-reports the held preset while it holds: one report per hold.
            var heldBefore = _lastHold;
            _lastHold = now;
            if (heldBefore is { } previousHold && now - previousHold < HoldRepeat)
            {
                return null;
            }
        }
        // The first report after start or Forget only records a baseline and never counts as a
        // touch.
        if (reportedBefore is null || _sent.Any(s => s.Preset == preset) || Presets.StatusFor(preset) is not { } reported)
        {
            return null;
        }

        // Raw mode is consumed only by an accepted report. An echo or an ignored report leaves it
        // set.
        var rawRun = _raw;
        _raw = false;
        if (preset is Presets.FreeHold)
        {
            return Touched(MeterTouch.Hold, Status.Free);
        }
        if (preset is Presets.Camera)
        {
            return Touched(MeterTouch.DoubleTap, Status.Camera);
        }

        // The preset the device moved on from, when the report reads as one step of the cycle.
        int? shown;
        // After a raw send the device had no preset, so the cycle step is judged from the last
        // applied preset, not from the last report.
        if (rawRun)
        {
            shown = FromNoPreset(preset, previousPreset, rawRun);
        }
        else if (reportedBefore != NoPreset && preset == NextPreset(reportedBefore.Value))
        {
            shown = reportedBefore;
        }
        else if (pending is { } pendingPreset && pendingPreset != NoPreset && preset == NextPreset(pendingPreset))
        {
            shown = pendingPreset;
        }
        else
        {
            shown = reportedBefore == NoPreset ? FromNoPreset(preset, previousPreset, rawRun) : null;
        }

        if (shown is not { } shownPreset)
        {
            // No step of the cycle explains the report: the device was set to it.
            return Touched(MeterTouch.Set, reported);
        }

        // Walk one level past the level we put on the device.
        if (_shown is { } current
            && (current == Status.Off || rawRun || Presets.StatusFor(shownPreset) is null))
        {
            return Touched(MeterTouch.Tap, Next(current));
        }

        return Touched(MeterTouch.Tap, reported);
    }

    /// <summary>The position a tap started from when the device showed no preset: the
    /// applied preset if the report is its successor, or no preset when the report is
    /// preset 1.</summary>
    private static int? FromNoPreset(int preset, int? applied, bool onRaw)
    {
        if (applied is { } at && preset == NextPreset(at))
        {
            return at;
        }
        // Preset 1 following no preset counts as a step from -1 unless a raw run had an applied
        // preset.
        return (applied is null || !onRaw) && preset == Presets.Free ? NoPreset : null;
    }

    /// <summary>Records the gesture <see cref="Observe"/> decided was one, and returns its
    /// level, so every decision path attributes its touch before it returns.</summary>
    private Status Touched(MeterTouch touch, Status level)
    {
        LastTouch = touch;
        return level;
    }

    /// <summary>The preset a tap on the preset at this position calls for: the next one
    /// of the cycle, wrapping past the last back to Free.</summary>
    public static int NextPreset(int shown)
    {
        // 7 and anything outside 1-6, including 8 and -1, wrap to Free.
        return shown is >= Presets.Free and < Presets.DoNotDisturb ? shown + 1 : Presets.Free;
    }

    /// <summary>The level one up from this one, wrapping past DoNotDisturb back to Free; levels
    /// off the cycle also go to Free.</summary>
    public static Status Next(Status shown)
    {
        return shown is >= Status.Free and < Status.DoNotDisturb ? shown + 1 : Status.Free;
    }
}
