using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;

namespace BrineZo.Sources.Windows;

/// <summary>
/// Camera and microphone, from the permission broker. Presence, not
/// activity: true the moment an app opens a capture stream and holds it,
/// often for the whole call.
///
/// A check that can't read the broker says so, not "not in use".
/// The broker is watched for changes and also polled.
/// One instance per device, each watching only its own answer.
/// </summary>
public sealed class DeviceInUseSource : IStatusSource, IAsyncDisposable, ISettingsAware
{
    /// <summary>How often the broker is re-read.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IUsageStore _store;
    private readonly Func<IReadOnlySet<string>> _excluded;
    private readonly Func<string, bool> _isRunning;
    private readonly Func<bool> _ignoreObs;
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private IDisposable? _watch;
    private ITimer? _poll;
    private string? _lastKey;

    public DeviceInUseSource(SourceKind kind, IUsageStore store,
        Func<IReadOnlySet<string>>? excluded = null, Func<string, bool>? isRunning = null,
        TimeProvider? time = null, Func<bool>? ignoreObs = null)
    {
        // Engine maps every kind other than Camera to the mic id, so only these two kinds may
        // reach it.
        if (kind is not (SourceKind.Camera or SourceKind.Microphone))
            throw new ArgumentOutOfRangeException(nameof(kind));
        Kind = kind;
        _store = store;
        // With no opt-out list given, the set is empty and no app is excluded.
        _excluded = excluded ?? (() => new HashSet<string>());
        _ignoreObs = ignoreObs ?? (() => false);
        _isRunning = isRunning ?? DeviceUsage.IsRunning;
        _time = time ?? TimeProvider.System;
        // Until the first check, the device reads as not in use.
        State = new SourceState(kind, SourceHealth.Off, "Not in use", null);
    }

    public SourceKind Kind { get; }
    public SourceState State { get; private set; }

    /// <summary>The apps holding the device at the last check.</summary>
    public IReadOnlyList<DeviceUser> Users { get; private set; } = Array.Empty<DeviceUser>();

    /// <summary>
    /// EVERY app recorded by the broker, named like the in-use list — so the
    /// checkbox list can offer an app that's absent right now without
    /// retyping its id.
    /// Records whatever was read, readable or not: a broker we can't read
    /// still has apps the user might want to opt out.
    /// </summary>
    public IReadOnlyList<DeviceUser> SeenApps { get; private set; } = Array.Empty<DeviceUser>();

    /// <summary>The engine's source id for this device.</summary>
    private SourceId Engine => Kind == SourceKind.Camera ? SourceId.Webcam : SourceId.Microphone;

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;

    public Task StartAsync(CancellationToken ct = default)
    {
        // Forget the last answer so the first check after a start reports.
        lock (_lock)
        {
            _lastKey = null;
            // ??= keeps a second start from adding a second watch or timer.
            _watch ??= _store.Watch(Check);
            // The timer's first tick comes one interval after start, which is why there is a
            // direct check below.
            _poll ??= _time.CreateTimer(_ => Check(), null, PollInterval, PollInterval);
        }
        // This runs outside the lock because Check takes the lock itself, and the broker read
        // stays unlocked.
        Check();
        return Task.CompletedTask;
    }

    /// <summary>Stop watching and stop polling.</summary>
    public Task StopAsync()
    {
        lock (_lock)
        {
            _watch?.Dispose();
            // These are nulled so that a later start makes a new watch and timer, and a second
            // stop does nothing.
            _watch = null;
            _poll?.Dispose();
            _poll = null;
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>
    /// The opt-out list and the OBS switch change who counts as in use, so
    /// re-check at once rather than waiting for the next broker change.
    /// </summary>
    public void SettingsChanged(AppSettings settings) => Check();

    /// <summary>
    /// Read, work out who's in use, and say so only when that differs from
    /// last time — the poll fires every 2s and nearly always changes nothing.
    /// Public for tests.
    /// </summary>
    public void Check()
    {
        var snapshot = _store.Read();
        var users = snapshot.Readable
            ? DeviceUsage.InUse(snapshot, _excluded(), _isRunning, _ignoreObs())
            : Array.Empty<DeviceUser>();

        SourceState state;
        // Distinct means two records with the same display name appear once in the text, while the
        // key below still lists both ids.
        if (!snapshot.Readable)
            state = new SourceState(Kind, SourceHealth.Blocked, "Can't read",
                "Windows privacy settings stop BrineZo seeing this");
        else if (users.Count == 0)
            state = new SourceState(Kind, SourceHealth.Ok, "Not in use");
        else
            state = new SourceState(Kind, SourceHealth.Ok,
                "In use by " + string.Join(", ", users.Select(u => u.Name).Distinct()));

        // The state and the ids of the apps in use: an app that stops and
        // starts again between two reads counts as no change.
        var key = $"{state}|{string.Join(",", users.Select(u => u.Id))}";
        lock (_lock)
        {
            // Under the lock, so a poll and a broker event racing each other
            // report one change once.
            if (key == _lastKey) return;
            _lastKey = key;
            Users = users;
            // SeenApps is refreshed only when the key changes, including when the broker is
            // unreadable.
            SeenApps = snapshot.Records.Select(r => new DeviceUser(r.Id, DeviceUsage.DisplayName(r))).ToList();
            State = state;
        }
        // The events are raised after the lock is released, so handlers run without holding it.
        StateChanged?.Invoke(state);
        // The device is reported in use while any app holds it, and with an
        // empty set otherwise.
        Reported?.Invoke(Engine, users.Count > 0 ? new[] { "InUse" } : Array.Empty<string>());
    }

    public event Action<SourceState>? StateChanged;
}
