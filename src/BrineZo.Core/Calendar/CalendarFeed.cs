/*
 * Keeps each provider's latest event list in a locked dictionary and raises Changed after every
 * update or actual removal. Evaluate combines all providers' events at a given moment into the
 * active signals plus the latest end among current busy events.
 */
namespace BrineZo.Core.Calendar;

public sealed record CalendarNow(IReadOnlySet<string> Signals, DateTimeOffset? Until);

/// <summary>Thread-safe per-provider event store + now-evaluation + change signal.</summary>
public sealed class CalendarFeed
{
    public event Action? Changed;

    /// <summary>
    /// True once any provider has an entry, even one holding an empty list.
    /// </summary>
    public bool HasProviders { get { lock (_lock) return _events.Count > 0; } }

    public void Update(CalendarProvider provider, IReadOnlyList<CalendarEvent> events)
    {
        lock (_lock) _events[provider] = events;
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    public void Remove(CalendarProvider provider)
    {
        bool had;
        lock (_lock) had = _events.Remove(provider);
        // Removing an unknown provider raises nothing.
        if (had) Changed?.Invoke();
    }

    /// <summary>Distinct event subject strings across all providers.</summary>
    public IReadOnlyList<string> Subjects()
    {
        lock (_lock)
            return _events.Values.SelectMany(e => e)
                .Select(e => e.Subject)
                .OfType<string>()
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.Ordinal).ToList();
    }

    public CalendarNow Evaluate(DateTimeOffset now, CalendarRuleSettings rules)
    {
        List<CalendarEvent> all;
        // Snapshot taken under the lock; rule evaluation then runs on the copy.
        lock (_lock) all = _events.Values.SelectMany(e => e).ToList();
        var signals = CalendarRules.ActiveSignals(all, now, rules);
        // Start inclusive, end exclusive: at 9:30, a busy 9–10 event and a 9–11 event whose only
        // signal is Free give Until 10:00; no busy event gives null.
        var until = all.Where(e => e.Start <= now && now < e.End &&
                                   CalendarRules.ActiveSignals([e], now, rules).Any(IsBusySignal))
                       .Select(e => (DateTimeOffset?)e.End).Max();
        return new(signals, until);
    }

    // Free/WorkingElsewhere are informational; they never count for "busy" until-semantics.
    private static bool IsBusySignal(string name) =>
        name != BrineZo.Core.Signal.Calendar.Free.Name &&
        name != BrineZo.Core.Signal.Calendar.WorkingElsewhere.Name;

    /// <summary>
    /// Each Update replaces the provider's whole list rather than merging.
    /// </summary>
    private readonly Dictionary<CalendarProvider, IReadOnlyList<CalendarEvent>> _events = new();
    private readonly object _lock = new();
}
