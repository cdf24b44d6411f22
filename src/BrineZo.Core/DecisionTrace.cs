using System.Globalization;
using System.Text.RegularExpressions;

namespace BrineZo.Core;

/// <summary>
/// The most recent truthful transitions for tray diagnostics. Evicted as a
/// ring at <see cref="DefaultCapacity"/> and never written to disk:
/// 500 bounded lines are the whole footprint a diagnostic may claim.
/// </summary>
public sealed partial class DecisionTrace
{
    /// <summary>The wire's signal word: a word, at most 40 characters.</summary>
    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9]{0,39}\z")]
    private static partial Regex SignalWord();

    /// <summary>
    /// "pluginid/flag" exactly as Signal.Plugin writes them — lowercase,
    /// at most 64 + 1 + 48. Shared by the store and the tray's Map entry. The
    /// signal key rides the schema-version-2 wire as its own parse.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9.\-]{3,64}/[a-z0-9\-]{1,48}\z")]
    private static partial Regex PluginSignal();

    public const int DefaultCapacity = 500;

    private readonly TraceEntry[] _ring;
    private readonly object _lock = new();
    private int _next;
    private int _count;
    private TraceEntry? _last;

    public DecisionTrace(int capacity = DefaultCapacity)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _ring = new TraceEntry[capacity];
    }

    public int Capacity => _ring.Length;

    /// <summary>
    /// Record one engine evaluation's why, stamped at. Three lines a minute
    /// while the user steps away is noise, not a diagnostic: an evaluation
    /// that wrote nothing nobody could read differently is dropped.
    /// </summary>
    public bool Record(DateTimeOffset at, Explanation why, NightEffect? night = null)
    {
        // Only the winning source's signals at the shown level name the cause; with no winner,
        // both source and signal stay null.
        var winner = why.Sources.FirstOrDefault(s => s.Won);
        var signal = winner?.Signals
            .Where(s => s.Level == winner.Level)
            .Select(s => s.Name)
            .FirstOrDefault();
        var entry = new TraceEntry(
            At: at,
            Level: why.Shown,
            Mode: why.Mode,
            Source: winner?.Source,
            Signal: signal is null ? null : Clean(winner!.Source, signal),
            HeldLevel: why.ManualLevel,
            HoldMode: why.HoldMode,
            HoldEndsAt: why.HoldEndsAt,
            Night: night is { Active: true } n
                ? n.MeterOff ? "off" : $"dim {n.BrightnessPercent}%"
                : null);

        lock (_lock)
        {
            // Entries that differ only in timestamp are dropped; the comparison is against the
            // last recorded entry, even when it has since been evicted from the ring.
            if (_last is { } previous && previous with { At = at } == entry)
                return false;

            _ring[_next] = entry;
            _next = (_next + 1) % _ring.Length;
            // _count stops at capacity; from then on each write overwrites the oldest slot, which
            // _next already points at.
            _count = Math.Min(_count + 1, _ring.Length);
            _last = entry;
            return true;
        }
    }

    /// <summary>The retained lines, oldest first.</summary>
    public IReadOnlyList<TraceEntry> Entries()
    {
        lock (_lock)
        {
            var result = new List<TraceEntry>(_count);
            // Adding the length before the modulo keeps the start index non-negative. Example:
            // capacity 500, _next 3, _count 500 gives start 3, the oldest surviving entry.
            int start = (_next - _count + _ring.Length) % _ring.Length;
            for (int i = 0; i < _count; i++)
                result.Add(_ring[(start + i) % _ring.Length]);
            return result;
        }
    }

    /// <summary>The retained lines rendered for a log, oldest first.</summary>
    public IReadOnlyList<string> Lines() => Entries().Select(Format).ToList();

    public static string Format(TraceEntry e)
    {
        // Levels outside 0 to 6 print "-" for the number, but the enum name is still printed after
        // it.
        string level = (int)e.Level is >= 0 and <= 6 ? ((int)e.Level).ToString(CultureInfo.InvariantCulture) : "-";
        string source = e.Source is { } s ? $"{s}.{e.Signal ?? "-"}" : "-";
        string hold = e.HeldLevel is { } held
            ? $"{held} {e.HoldMode}" + (e.HoldEndsAt is { } until ? " until " + Time(until) : "")
            : "-";
        return $"{Time(e.At)}  level {level} {e.Level}  {e.Mode}  {source}  hold {hold}  night {e.Night ?? "-"}";
    }

    /// <summary>
    /// Always UTC with an invariant culture, so lines from different machines sort and compare the
    /// same way.
    /// </summary>
    private static string Time(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only the shapes the product writes are echoed: a corrupt or injected
    /// preferences file could otherwise put any text it likes in the log.
    /// Anything outside those shapes becomes "(unreadable)".
    /// </summary>
    private static string Clean(SourceId source, string signal)
    {
        // Plugin signals are checked against the "pluginid/flag" shape and every other source
        // against the single-word shape, so a plugin key would fail the word check.
        var shape = source == SourceId.Plugin ? PluginSignal() : SignalWord();
        return shape.IsMatch(signal) ? signal : "(unreadable)";
    }
}
