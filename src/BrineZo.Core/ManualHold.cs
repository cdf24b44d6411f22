namespace BrineZo.Core;

/// <summary>
/// A status held by hand instead of the automatic result.
/// </summary>
public sealed class ManualHold
{
    private Status? _status;
    private DateTimeOffset _setAt;
    private Status? _autoAtSet;

    public HoldMode Mode { get; set; }
    public TimeSpan Duration { get; set; } = TimeSpan.FromMinutes(60);

    /// <summary>The held status, or null if nothing is held.</summary>
    public Status? Held => _status;

    public bool IsHolding => Held is not null;

    /// <summary>
    /// Only ForDuration holds have an end time, and only while something is held.
    /// </summary>
    public DateTimeOffset? EndsAt => _status is not null && Mode == HoldMode.ForDuration
        ? _setAt + Duration : null;

    public void Set(Status status, Status? autoWithoutCamera, DateTimeOffset now)
    {
        _status = status;
        _setAt = now;
        // The automatic result at set time is the baseline that UntilNextChange compares against.
        _autoAtSet = autoWithoutCamera;
    }

    /// <summary>
    /// Clearing leaves the mode, duration and baseline in place for the next Set.
    /// </summary>
    public void Clear() => _status = null;

    /// <summary>
    /// A shallow copy is enough because every field is a value or a nullable value.
    /// </summary>
    public ManualHold Copy() => (ManualHold)MemberwiseClone();

    /// <summary>
    /// The status to use right now, or null if nothing is held. May clear the hold:
    /// "until next change" ends when the automatic result changes, "for a duration"
    /// when the time has passed. This class does not watch the clock itself.
    /// </summary>
    public Status? Current(Status? autoWithoutCamera, DateTimeOffset now)
    {
        if (_status is null)
        {
            return null;
        }
        // A hold set without an automatic result still expires in UntilNextChange as soon as any
        // automatic result appears, since null compares unequal to a status.
        var expired = Mode switch
        {
            HoldMode.UntilNextChange => autoWithoutCamera != _autoAtSet,
            HoldMode.ForDuration => now - _setAt >= Duration,
            HoldMode.UntilCleared => false,
            _ => throw new InvalidOperationException($"Unknown hold mode {Mode}"),
        };
        if (expired)
        {
            _status = null;
        }
        return _status;
    }
}
