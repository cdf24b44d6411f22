using System.Text.RegularExpressions;

namespace BrineZo.Core.Calendar;

/// <summary>
/// What the calendar holds, as signal names.
///
/// Cancelled events, declined invitations, and all-day events unless asked for
/// are skipped.
/// </summary>
public static class CalendarRules
{
    /// <summary>The events that should hold signals at <paramref name="now"/>.</summary>
    public static IReadOnlySet<string> ActiveSignals(IEnumerable<CalendarEvent> events, DateTimeOffset now, CalendarRuleSettings settings)
    {
        // A set, because several overlapping events that classify alike should yield one signal.
        var signals = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in events)
        {
            // Cancelled and declined events are dropped before any rule, so even a focus keyword
            // in one cannot raise a signal.
            if (e.IsCancelled || e.Response == ResponseStatus.Declined) continue;
            if (e.IsAllDay && !settings.IncludeAllDay) continue;
            // Start is inclusive and End exclusive, so back-to-back events never both hold a
            // signal at the boundary instant.
            if (now < e.Start || now >= e.End) continue;
            var signal = Classify(e, settings);
            // Null means the event's show-as is not mapped or tentative is turned off, and it
            // contributes nothing.
            if (signal != null) signals.Add(signal.Value.Name);
        }
        return signals;
    }

    private static SignalKey? Classify(CalendarEvent e, CalendarRuleSettings settings)
    {
        // Focus before the show-as: an event somebody marked or wrote "focus" into
        // is a focus session, and that is what a person asked for when they set the
        // sensor.
        if (e.IsFocusTime || MatchesFocusKeyword(e.Subject, settings.FocusKeywords))
            return Signal.Calendar.Focus;

        return e.ShowAs switch
        {
            ShowAs.Busy => Signal.Calendar.Busy,
            ShowAs.OutOfOffice => Signal.Calendar.OutOfOffice,
            // Deliberately optional: a tentative meeting has not happened, and
            // an office that goes amber for every unanswered invitation trains its
            // people to ignore amber.
            ShowAs.Tentative => settings.IncludeTentative ? Signal.Calendar.Tentative : null,
            ShowAs.Free => Signal.Calendar.Free,
            ShowAs.WorkingElsewhere => Signal.Calendar.WorkingElsewhere,
            _ => null,
        };
    }

    /// <summary>Whether a subject names a focus session, as a whole word, in any case.</summary>
    public static bool MatchesFocusKeyword(string? subject, IReadOnlyList<string> keywords)
    {
        // A blank subject can only come from the keyword path failing, so it never counts as
        // focus.
        if (string.IsNullOrWhiteSpace(subject)) return false;
        // Each keyword is escaped and trimmed, so a keyword holding regex characters is matched
        // literally; blank keywords are ignored so they never match everything. A whole word has no
        // word character beside it, so a keyword that starts or ends with a symbol matches too.
        return keywords.Where(k => !string.IsNullOrWhiteSpace(k))
                       .Any(k => Regex.IsMatch(subject, $@"(?<!\w){Regex.Escape(k.Trim())}(?!\w)", RegexOptions.IgnoreCase));
    }
}
