using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;

namespace BrineZo.Core.Sources;

/// <summary>Every plugin source you have approved, running in its own worker, with each one's
/// signals merged under its id: one plugin can declare any number of signals.</summary>
public sealed class PluginSet
{
    private readonly TimeProvider _time;
    private readonly object _lock = new();
    private readonly Dictionary<string, PluginSource> _sources = new(StringComparer.Ordinal);

    public PluginSet(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>Fires when a plugin's signals change: new ones show up, a stopped plugin's
    /// disappear, and a setting can switch any of them off. This is what makes the list dynamic.</summary>
    public event Action<IReadOnlyCollection<string>>? Reported;

    public PluginSource? Find(string id)
    {
        lock (_lock)
            return _sources.GetValueOrDefault(id);
    }

    public IReadOnlyCollection<PluginSource> Sources { get { lock (_lock) return [.. _sources.Values]; } }

    public IReadOnlyCollection<string> Active { get { lock (_lock) return Union(); } }

    /// <summary>Bring the running plugins into line with the settings: one per approved plugin that
    /// is switched on and has a valid id, minus anything switched off or no longer approved. A plugin
    /// already running keeps running and only has its declared signals updated.</summary>
    public void Sync(PluginsSection plugins)
    {
        // Only switched-on plugins with a valid id are kept. If two approved entries share an id,
        // the first one wins.
        var wanted = plugins.Approved
            .Where(p => PluginCategories.IsSwitchedOn(plugins, p) && PluginRules.IsValidId(p.Id))
            .GroupBy(p => p.Id, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var stopped = new List<PluginSource>();
        var started = new List<PluginSource>();
        lock (_lock)
        {
            // Iterate over a copy so entries can be removed during the loop.
            foreach (var (id, source) in _sources.ToList())
                if (!wanted.ContainsKey(id))
                {
                    _sources.Remove(id);
                    stopped.Add(source);
                }
            foreach (var (id, plugin) in wanted)
            {
                var signals = plugin.Signals.Select(s => s.Name);
                // A running plugin is not restarted. Only its declared signals are replaced, and
                // its other state stays as it is.
                if (_sources.TryGetValue(id, out var running))
                {
                    running.SetDeclared(signals);
                    continue;
                }
                var source = new PluginSource(id, signals, _time);
                // Any single plugin's change makes the whole merged list be rebuilt and reported.
                source.Reported += (_, _) => Report();
                _sources[id] = source;
                started.Add(source);
            }
        }
        // Start and dispose happen outside the lock, so a source's report handler, which takes the
        // lock, never waits on them.
        foreach (var source in started)
            source.StartAsync().GetAwaiter().GetResult();
        var takesDownSignals = false;
        foreach (var source in stopped)
        {
            // Read before disposal. Stopping a plugin with no active signals leaves the merged
            // list unchanged, so nothing is reported.
            takesDownSignals |= source.EngineActive.Count > 0;
            source.DisposeAsync().AsTask().GetAwaiter().GetResult();
        }
        if (takesDownSignals)
            Report();
    }

    /// <summary>Let every running plugin tick.</summary>
    public void Tick()
    {
        // Sources is a snapshot copy, so ticking runs unlocked and a concurrent Sync cannot break
        // this loop.
        foreach (var source in Sources)
            source.Tick();
    }

    private void Report()
    {
        IReadOnlyCollection<string> engine;
        lock (_lock)
            engine = Union();
        // Raised outside the lock, so handlers can call back into this set.
        Reported?.Invoke(engine);
    }

    /// <summary>Every plugin's signals as one list, in ordinal order. Callers hold the lock.</summary>
    private List<string> Union() =>
        [.. _sources.Values
            .SelectMany(s => s.EngineActive)
            .Order(StringComparer.Ordinal)];
}
