/*
 * Keeps the set of source kinds currently running and reconciles it against each new settings
 * object, starting, stopping or just re-configuring each source. The constructor subscribes to
 * every source's Reported and StateChanged events and to the controller's SettingsChanged. Each
 * settings change starts an ApplyAsync, and a semaphore lets only one ApplyAsync run at a time.
 * Reports and state changes from a kind not in the running set are dropped. For each running kind,
 * the engine ids it reported to are recorded, so that stopping it can clear each of them before
 * publishing an Off state.
 */
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.App.Services;

/// <summary>Starts, stops and restarts the sources as settings change, and forwards what they report into the controller. A source a person turns off disappears without restarting the app.</summary>
public sealed class SourceManager : IAsyncDisposable
{
    private readonly AppController _controller;
    private readonly IReadOnlyList<IStatusSource> _sources;
    private readonly ILogger _log;
    /// <summary>
    /// Serialises ApplyAsync, since SettingsChanged starts each run without awaiting it and two
    /// runs could otherwise interleave starts and stops.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Read from event handlers outside the gate, so every access takes its lock.
    /// </summary>
    private readonly HashSet<SourceKind> _running = new();
    /// <summary>
    /// Per kind, the engine ids that kind has reported to since it last started; ApplyAsync clears
    /// these when the kind is stopped.
    /// </summary>
    private readonly Dictionary<SourceKind, HashSet<SourceId>> _reportedTo = new();

    public SourceManager(AppController controller, IEnumerable<IStatusSource> sources, ILogger<SourceManager>? log = null)
    {
        _controller = controller;
        // Copied once; sources are fixed for the manager's lifetime and iterated in this order.
        _sources = sources.ToList();
        // The cast lets ?? choose between the typed logger and NullLogger.Instance.
        _log = (ILogger?)log ?? NullLogger.Instance;
        foreach (var source in _sources)
        {
            source.Reported += (id, signals) => OnReported(source, id, signals);
            // State changes from a stopped source are ignored, so its Off state is not
            // overwritten.
            source.StateChanged += (state) => { if (IsRunning(source.Kind)) _controller.SetSourceState(state); };
        }
        // Nothing starts in the constructor; sources start only on a settings change or an
        // explicit ApplyAsync call.
        _controller.SettingsChanged += (settings) => _ = ApplyAsync(settings);
    }

    public IReadOnlyList<IStatusSource> Sources => _sources;

    public T? Find<T>() where T : class, IStatusSource => _sources.OfType<T>().FirstOrDefault();

    /// <summary>
    /// Microsoft 365 runs while it is used for presence or the calendar; Google has no setting
    /// and runs whenever it is set up (it is only there then). An unknown kind never runs.
    /// </summary>
    public static bool Enabled(SourceKind kind, AppSettings settings) => kind switch
    {
        SourceKind.Camera => settings.Sources.Camera.Enabled,
        SourceKind.Microphone => settings.Sources.Microphone.Enabled,
        SourceKind.TeamsApp => settings.Sources.TeamsLocal.Enabled,
        SourceKind.Microsoft365 => settings.Sources.Microsoft.UsePresence || settings.Sources.Microsoft.UseCalendar,
        SourceKind.Slack => settings.Sources.Slack.Enabled,
        SourceKind.CalendarLink => settings.Sources.CalendarLink.Enabled,
        SourceKind.Google => true,
        SourceKind.Plugins => settings.Plugins.Enabled,
        SourceKind.Agents => settings.Sources.Agents.Enabled,
        _ => false,
    };

    /// <summary>
    /// Example: Camera enabled but not running starts it; Slack disabled while running stops it;
    /// Agents enabled and running only receives the new settings.
    /// </summary>
    public async Task ApplyAsync(AppSettings settings)
    {
        await _gate.WaitAsync();
        try
        {
            foreach (var source in _sources)
            {
                var shouldRun = Enabled(source.Kind, settings);
                if (shouldRun && !IsRunning(source.Kind))
                {
                    // Marked running before StartAsync so reports raised during startup are
                    // accepted.
                    lock (_running) _running.Add(source.Kind);
                    _log.LogInformation("Source {Source} on", source.Kind);
                    // Settings are passed before StartAsync so the source starts with the current
                    // configuration.
                    if (source is ISettingsAware aware) aware.SettingsChanged(settings);
                    _controller.SetSourceState(source.State);
                    await SafeAsync(() => source.StartAsync(), source.Kind);
                }
                else if (!shouldRun && IsRunning(source.Kind))
                {
                    // Unmarked before StopAsync, so reports raised while stopping are dropped and
                    // not added to the owed ids.
                    lock (_running) _running.Remove(source.Kind);
                    _log.LogInformation("Source {Source} off", source.Kind);
                    await SafeAsync(source.StopAsync, source.Kind);
                    HashSet<SourceId> owed;
                    // A kind that never reported gets an empty set, so nothing is cleared.
                    lock (_reportedTo) owed = _reportedTo.Remove(source.Kind, out var removed) ? removed : new();
                    foreach (var id in owed) await _controller.ClearSourceAsync(id);
                    _controller.SetSourceState(new SourceState(source.Kind, SourceHealth.Off, "Off"));
                }
                else if (shouldRun && source is ISettingsAware aware)
                {
                    aware.SettingsChanged(settings);
                }
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Disposes each source whether running or not; a failure is logged and the rest still dispose.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        foreach (var source in _sources)
            await SafeAsync(async () => await source.DisposeAsync(), source.Kind);
    }

    private bool IsRunning(SourceKind kind) { lock (_running) return _running.Contains(kind); }

    private void OnReported(IStatusSource source, SourceId id, IReadOnlyCollection<string> signals)
    {
        if (!IsRunning(source.Kind)) return;
        lock (_reportedTo)
        {
            // The id set for a kind is created on its first report.
            if (!_reportedTo.TryGetValue(source.Kind, out var ids)) _reportedTo[source.Kind] = ids = new();
            ids.Add(id);
        }
        _log.LogInformation("{Source} → {Engine}: {Signals}", source.Kind, id, signals.Count == 0 ? "nothing" : string.Join(", ", signals));
        // Not awaited, so the event handler returns without waiting for the controller.
        _ = _controller.ReportAsync(id, signals);
    }

    /// <summary>
    /// Swallows the exception after logging and publishing an Error state, so one failing source
    /// does not stop ApplyAsync for the sources after it.
    /// </summary>
    private async Task SafeAsync(Func<Task> action, SourceKind kind)
    {
        try { await action(); }
        catch (Exception ex)
        {
            _log.LogError(ex, "Source {Source} failed to start or stop", kind);
            _controller.SetSourceState(new SourceState(kind, SourceHealth.Error, "Error", "Something went wrong; it will retry"));
        }
    }
}
