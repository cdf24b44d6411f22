/*
 * Keeps a plugin's active signal names, each accepted set valid for a time-to-live measured from a
 * TimeProvider timestamp, and tells listeners about changes. Set checks the request before
 * locking, then under the lock checks the running state and declared signals, stores the names and
 * builds Id-prefixed names for Reported and StateChanged. Expiry is lazy: readers see an expired
 * set as empty, while Tick or Clear actually empties it and notifies. StartAsync must run before
 * Set, because a stopped source rejects every set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrineZo.Core.Plugins;

namespace BrineZo.Core.Sources;

/// <summary>Plugin-driven intents with TTL.</summary>
public sealed class PluginSource(string id, IEnumerable<string> declaredSignals, TimeProvider? time = null)
    : IStatusSource, IAsyncDisposable
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    /// <summary>
    /// Replaced as a whole by SetDeclared; Set accepts only these names or level signals.
    /// </summary>
    private HashSet<string> _declared = [.. declaredSignals];
    /// <summary>
    /// Raw timestamp from _time, meaningful only when passed back to the same provider's
    /// GetElapsedTime.
    /// </summary>
    private long _setAt;
    private TimeSpan _ttl;
    private bool _running;
    private readonly object _lock = new();
    private IReadOnlyCollection<string> _active = [];

    /// <summary>
    /// An invalid id throws at construction, so every engine name gets a valid prefix.
    /// </summary>
    public string Id { get; } = PluginRules.IsValidId(id) ? id : throw new ArgumentException("Not a plugin id.", nameof(id));

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;

    public SourceKind Kind => SourceKind.Plugins;

    public SourceState State
    {
        get
        {
            lock (_lock)
            {
                if (!_running) return new(Kind, SourceHealth.Off, "Off");
                return new(Kind, SourceHealth.Ok,
                    CurrentLocked().Count > 0 ? string.Join(", ", CurrentLocked()) : "Nothing active");
            }
        }
    }

    public event Action<SourceState>? StateChanged;

    public IReadOnlyCollection<string> Active
    {
        get { lock (_lock) { return CurrentLocked(); } }
    }

    public TimeSpan? ExpiresIn
    {
        get
        {
            lock (_lock)
            {
                if (CurrentLocked().Count == 0) return null;
                // With a 30 s TTL and 12 s elapsed this gives 18 s; after 30 s it clamps to zero.
                var left = _ttl - Elapsed(_time, _setAt);
                return left > TimeSpan.Zero ? left : TimeSpan.Zero;
            }
        }
    }

    public static TimeSpan Elapsed(TimeProvider time, long start)
    {
        var diff = time.GetElapsedTime(start);
        // Clamps a negative difference to zero, so remaining time never exceeds the TTL.
        return diff > TimeSpan.Zero ? diff : TimeSpan.Zero;
    }

    public void SetDeclared(IEnumerable<string> declared)
    {
        lock (_lock)
        {
            _declared = [.. declared];
        }
    }

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            _running = true;
        }

        // Events are raised after the lock is released, so handlers don't run while holding it.
        StateChanged?.Invoke(State);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            _running = false;
        }

        // Clear raises Reported only if names were still stored.
        Clear();
        StateChanged?.Invoke(State);
        return Task.CompletedTask;
    }

    /// <summary>Set of names with TTL in seconds. Returns an error code, or `null` when accepted.</summary>
    public string? Set(IReadOnlyCollection<string> active, int ttlSeconds)
    {
        // Format checks need no shared state and run before locking; the first failing check picks
        // the error.
        if (ttlSeconds < PluginRules.MinTtlSeconds || ttlSeconds > PluginRules.MaxTtlSeconds)
            return PluginError.BadTtl;
        if (active.Count > PluginRules.MaxSignals)
            return PluginError.TooManySignals;
        foreach (var name in active)
        {
            if (!PluginRules.IsValidSignal(name))
                return PluginError.BadSignal;
        }

        IReadOnlyCollection<string> names;
        lock (_lock)
        {
            if (!_running)
                return PluginError.Stopped;
            // Level signals pass even when they are not declared.
            if (active.Any(n => !_declared.Contains(n) && !PluginRules.IsLevelSignal(n)))
                return PluginError.UnknownSignal;

            // Stores a copy that is deduplicated and sorted ordinally, so ["b","a","b"] becomes
            // ["a","b"].
            _active = active.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
            _setAt = _time.GetTimestamp();
            _ttl = TimeSpan.FromSeconds(ttlSeconds);
            // Built inside the lock so the reported names match the stored set.
            names = EngineNames(_active);
        }

        Reported?.Invoke(SourceId.Plugin, names);
        StateChanged?.Invoke(State);
        return null;
    }

    public string? SetLevel(Status level, int ttlSeconds) =>
        PluginRules.IsApiLevel(level) ? Set([PluginRules.LevelSignal(level)], ttlSeconds) : PluginError.BadLevel;

    public void Clear()
    {
        lock (_lock)
        {
            // Returning early keeps repeated Clear or Tick calls from reporting an empty set
            // twice.
            if (_active.Count == 0)
                return;
            _active = [];
        }

        Reported?.Invoke(SourceId.Plugin, []);
        StateChanged?.Invoke(State);
    }

    public void Tick()
    {
        bool expire;
        // Must be called periodically; without it, an expired set stays stored and is never
        // reported as cleared.
        lock (_lock) { expire = _active.Count > 0 && Expired(); }
        if (expire) Clear();
    }

    public IReadOnlyCollection<string> EngineActive
    {
        get { lock (_lock) { return EngineNames(CurrentLocked()); } }
    }

    /// <summary>
    /// Raises no events, unlike StopAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_lock)
        {
            _running = false;
            _active = [];
        }

        return ValueTask.CompletedTask;
    }

    private IReadOnlyCollection<string> CurrentLocked() =>
        _active.Count > 0 && Expired() ? [] : _active;

    /// <summary>
    /// An elapsed time equal to the TTL counts as expired.
    /// </summary>
    private bool Expired() => Elapsed(_time, _setAt) >= _ttl;

    private IReadOnlyCollection<string> EngineNames(IEnumerable<string> names) =>
        names.Select(n => Id + "/" + n).ToList();
}
