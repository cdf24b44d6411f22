using BrineZo.Core.Settings;

namespace BrineZo.Core.Agents;

/// <summary>
/// Spacing for Claude Code's nudge that you're waiting on it: the first prompt comes at once,
/// later ones every <see cref="RepeatEvery"/> until <see cref="RepeatFor"/> has passed, and
/// shown prompts are held apart so they don't pile up on screen.
/// </summary>
public sealed class WaitingNudge
{
    /// <summary>Most prompts shown within any <see cref="RepeatFor"/>.</summary>
    public const int MaxPerWindow = 10;

    public static readonly TimeSpan RepeatEvery = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan RepeatFor = TimeSpan.FromMinutes(5);
    /// <summary>Least spacing between shown prompts.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromSeconds(10);

    private readonly TimeProvider _clock;
    /// <summary>
    /// Start times of prompts that went up, oldest first. Only HeldFor trims the queue.
    /// </summary>
    private readonly Queue<long> _starts = [];
    /// <summary>
    /// The time is taken at Begin, so the hold counts from when showing started.
    /// </summary>
    private long? _starting;
    private long _since;
    private int _next;
    private bool _shown;

    public WaitingNudge(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public bool Waiting { get; private set; }
    /// <summary>Identifies a waiting period; bumped each time waiting starts.</summary>
    public int Episode { get; private set; }

    /// <summary>Track a change from the hooks; true when there's a new period to nudge about.</summary>
    public bool SetWaiting(bool waiting)
    {
        // Repeating the same state starts no new period.
        if (waiting == Waiting) return false;
        Waiting = waiting;
        if (!waiting) return false;
        Episode++;
        _since = _clock.GetTimestamp();
        _next = 0;
        _shown = false;
        return true;
    }

    /// <summary>Mark the start of an attempt to show a prompt.</summary>
    public void Begin() => _starting = _clock.GetTimestamp();

    /// <summary>
    /// The attempt finished; <paramref name="shown"/> if a prompt went up, which then counts
    /// toward the hold, and the next prompt of this period moves a step on.
    /// </summary>
    public void Done(int episode, bool shown)
    {
        // A shown prompt counts toward the hold even when its period is stale, because it is on
        // screen either way.
        if (shown && _starting is { } start) _starts.Enqueue(start);
        _starting = null;
        // A stale or ended period doesn't advance the step of the current one.
        if (episode != Episode || !Waiting) return;
        _shown |= shown;
        // For example, finishing 65s in gives Step 2, so _next becomes 3 and the next prompt is
        // due at 90s. A slow attempt can't cause a repeat in the same slot.
        _next = Math.Max(_next, Step(_clock.GetElapsedTime(_since))) + 1;
    }

    /// <summary>
    /// How long until the next prompt is due, or null: the waiting has ended, the mode is
    /// off or once-only and already shown, or nothing's left for this period.
    /// </summary>
    public TimeSpan? DueIn(AgentNudge mode)
    {
        if (!Waiting || mode == AgentNudge.Off || mode == AgentNudge.Once && _shown) return null;
        var elapsed = _clock.GetElapsedTime(_since);
        // Step never falls back below _next, so a slot is never shown twice.
        var step = Math.Max(_next, Step(elapsed));
        var due = RepeatEvery * step;
        // Step 10 falls due at 300s, which reaches RepeatFor. So a period offers at most slots 0
        // to 9.
        if (due >= RepeatFor) return null;
        var wait = due > elapsed ? due - elapsed : TimeSpan.Zero;
        var hold = HeldFor();
        // The later of the slot time and the hold wins.
        return hold > wait ? hold : wait;
    }

    // Claude posts unconditionally, so a prompt that lands while another is on screen
    // stacks with it; held to MaxPerWindow, the eleventh waits out the window.
    private TimeSpan HeldFor()
    {
        // Starts older than RepeatFor no longer count toward the window.
        while (_starts.Count > 0 && _clock.GetElapsedTime(_starts.Peek()) >= RepeatFor)
            _starts.Dequeue();
        if (_starts.Count == 0) return TimeSpan.Zero;
        // The gap is measured from the newest start. The window is measured from the oldest: with
        // ten starts, the oldest 120s ago, the hold is 180s.
        var breather = MinGap - _clock.GetElapsedTime(_starts.Last());
        var window = _starts.Count >= MaxPerWindow ? RepeatFor - _clock.GetElapsedTime(_starts.Peek()) : TimeSpan.Zero;
        var hold = breather > window ? breather : window;
        // A negative hold means nothing blocks, so it is clamped to zero.
        return hold > TimeSpan.Zero ? hold : TimeSpan.Zero;
    }

    // Whole RepeatEvery steps elapsed, capped so the step after it still fits in an int.
    private static int Step(TimeSpan elapsed) => (int)Math.Min(elapsed.Ticks / RepeatEvery.Ticks, int.MaxValue - 1);

    /// <summary>Why the nudge isn't shown while Claude waits, or <see cref="NudgeSkip.None"/>.</summary>
    public static NudgeSkip Skip(bool sourceOn, bool paused, Status shown, bool cameraOn, bool meterOff)
    {
        if (!sourceOn) return NudgeSkip.SourceOff;
        if (paused) return NudgeSkip.Paused;
        // The checks run in priority order: source, then pause, then a camera flash on screen,
        // then the camera, then the meter.
        if (shown == Status.Camera) return NudgeSkip.Flash;
        if (cameraOn) return NudgeSkip.CameraOn;
        return shown == Status.Off || meterOff ? NudgeSkip.MeterOff : NudgeSkip.None;
    }
}
