/*
 * Maps signal keys to statuses, with null standing for "no opinion". Resolve reads the map, and
 * With builds a changed copy, leaving the original map as it was. Default is one shared instance
 * holding the built-in table, and other maps can be derived from it with With. Entries exposes the
 * stored map, so callers can tell a key mapped to null apart from a key that is absent, which
 * Resolve cannot.
 */
namespace BrineZo.Core;

/// <summary>
/// Maps each signal to a status, or to "no opinion". A signal mapped to null and a
/// signal with no entry at all both resolve to null.
/// </summary>
public sealed class LevelMap
{
    /// <summary>
    /// The value type is nullable so that a key can be present with no opinion, which Entries shows
    /// as a key with a null value.
    /// </summary>
    private readonly Dictionary<SignalKey, Status?> _map;

    public LevelMap(IEnumerable<KeyValuePair<SignalKey, Status?>> entries)
    {
        // The entries are copied into a new dictionary. Duplicate keys in the input make the
        // Dictionary constructor throw, and so does a null sequence.
        _map = new Dictionary<SignalKey, Status?>(entries);
    }

    /// <summary>
    /// GetValueOrDefault gives default(Status?), which is null, for a missing key. So
    /// Resolve(Signal.Calendar.Free) and a key not in the map both return null.
    /// </summary>
    public Status? Resolve(SignalKey signal) =>
        _map.GetValueOrDefault(signal);

    /// <summary>
    /// This is the same dictionary object the instance uses, not a copy, exposed through the
    /// read-only interface.
    /// </summary>
    public IReadOnlyDictionary<SignalKey, Status?> Entries => _map;

    /// <summary>A copy with one signal's opinion changed.</summary>
    public LevelMap With(SignalKey signal, Status? status)
    {
        // The indexer adds the key or overwrites it, and the constructor then copies once more, so
        // the result shares no dictionary with this map. For example,
        // Default.With(Signal.Slack.Dnd, null) keeps Slack.Dnd present but with no opinion in the
        // copy, while Default still resolves it to DoNotDisturb. Passing null never removes a key.
        return new LevelMap(new Dictionary<SignalKey, Status?>(_map) { [signal] = status });
    }

    /// <summary>
    /// The built-in defaults. A signal that is listed here with <c>null</c> has an
    /// opinion that is intentionally "none".
    /// </summary>
    public static LevelMap Default { get; } = new(new Dictionary<SignalKey, Status?>
    {
        [Signal.CameraInUse]                   = Status.Camera,
        [Signal.MicInUse]                      = Status.OnACall,
        [Signal.TeamsLocal.InMeeting]          = Status.InAMeeting,
        [Signal.TeamsLocal.Sharing]            = Status.Presenting,
        [Signal.TeamsLocal.CameraOn]           = Status.Camera,
        [Signal.TeamsLog.Status("Busy")]       = Status.InAMeeting,
        [Signal.TeamsLog.Status("Presenting")] = Status.Presenting,
        [Signal.TeamsLog.Status("DoNotDisturb")] = Status.DoNotDisturb,
        [Signal.TeamsLog.Status("Away")]       = Status.Away,
        [Signal.TeamsLog.Status("BeRightBack")] = Status.Away,
        [Signal.TeamsLog.Status("Available")]  = null,
        [Signal.TeamsLog.Status("Offline")]    = null,
        [Signal.TeamsPresence.Activity("Focusing")]            = Status.Focus,
        [Signal.TeamsPresence.Activity("InACall")]             = Status.OnACall,
        [Signal.TeamsPresence.Activity("InAConferenceCall")]   = Status.InAMeeting,
        [Signal.TeamsPresence.Activity("InAMeeting")]          = Status.InAMeeting,
        [Signal.TeamsPresence.Activity("Busy")]                = Status.InAMeeting,
        [Signal.TeamsPresence.Activity("Presenting")]          = Status.Presenting,
        [Signal.TeamsPresence.Activity("DoNotDisturb")]        = Status.DoNotDisturb,
        [Signal.TeamsPresence.Activity("UrgentInterruptionsOnly")] = Status.DoNotDisturb,
        [Signal.TeamsPresence.Activity("Away")]                = Status.Away,
        [Signal.TeamsPresence.Activity("BeRightBack")]         = Status.Away,
        [Signal.TeamsPresence.Activity("Inactive")]            = Status.Away,
        [Signal.TeamsPresence.Activity("Available")]           = null,
        [Signal.TeamsPresence.Activity("Offline")]             = null,
        [Signal.TeamsPresence.Activity("OffWork")]             = null,
        [Signal.TeamsPresence.Activity("OutOfOffice")]         = null,
        [Signal.TeamsPresence.Activity("PresenceUnknown")]     = null,
        [Signal.Calendar.Focus]                                = Status.Focus,
        [Signal.Calendar.Busy]                                 = Status.InAMeeting,
        [Signal.Calendar.OutOfOffice]                          = Status.InAMeeting,
        [Signal.Calendar.Tentative]                            = Status.InAMeeting,
        [Signal.Calendar.Free]                                 = null,
        [Signal.Calendar.WorkingElsewhere]                     = null,
        [Signal.Slack.Huddle]                                  = Status.OnACall,
        [Signal.Slack.Dnd]                                     = Status.DoNotDisturb,
        [Signal.Agents.Working(1)]                             = Status.Away,
        [Signal.Agents.Working(2)]                             = Status.Focus,
        [Signal.Agents.Working(3)]                             = Status.OnACall,
        [Signal.Agents.Working(4)]                             = Status.InAMeeting,
        [Signal.Agents.Working(5)]                             = Status.Presenting,
        [Signal.Agents.Working(6)]                             = Status.DoNotDisturb,
        [Signal.Agents.Waiting]                                = null,
    });
}
