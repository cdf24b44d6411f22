using BrineZo.Core.Calendar;
using Ical.Net;
using Ical.Net.DataTypes;
using IcalCalendar = Ical.Net.Calendar;
using IcalEvent = Ical.Net.CalendarComponents.CalendarEvent;

namespace BrineZo.Sources.Online.Calendar;

/// <summary>
/// Turns an iCalendar document into the events that touch a window, repeating events expanded
/// (exceptions and moved occurrences included) by Ical.Net.
///
/// Text that is no calendar throws, which the link source reports as "not a calendar".
/// </summary>
public static class IcsParser
{
    /// <param name="zone">Where floating times and all-day dates are read; null is this machine's zone.</param>
    public static IReadOnlyList<CalendarEvent> Parse(string ics, DateTimeOffset from, DateTimeOffset to,
        IReadOnlyList<string> focusKeywords, TimeZoneInfo? zone)
    {
        zone ??= TimeZoneInfo.Local;
        var calendar = IcalCalendar.Load(ics) ?? throw new InvalidDataException("Not a calendar.");
        // Google names a calendar after its owner's address; that attendee's answer is ours.
        var owner = calendar.Properties["X-WR-CALNAME"]?.Value as string;
        var self = owner?.Contains('@') == true ? "mailto:" + owner : null;

        // A day either side, because floating times only get their zone below.
        var start = new CalDateTime(from.UtcDateTime.AddDays(-1), "UTC");
        var end = new CalDateTime(to.UtcDateTime.AddDays(1), "UTC");
        var events = new List<CalendarEvent>();
        foreach (var occurrence in calendar.GetOccurrences<IcalEvent>(start).TakeWhileBefore(end))
        {
            var e = (IcalEvent)occurrence.Source;
            var at = Instant(occurrence.Period.StartTime, zone);
            var until = occurrence.Period.EffectiveEndTime is { } last ? Instant(last, zone) : at;
            if (until <= from || at >= to) continue;

            var attendee = e.Attendees.FirstOrDefault(a => string.Equals(a.Value?.OriginalString, self, StringComparison.OrdinalIgnoreCase));
            var response = self is not null && string.Equals(e.Organizer?.Value?.OriginalString, self, StringComparison.OrdinalIgnoreCase)
                ? ResponseStatus.Organizer
                : attendee?.ParticipationStatus?.ToUpperInvariant() switch
                {
                    "ACCEPTED" => ResponseStatus.Accepted,
                    "TENTATIVE" => ResponseStatus.TentativelyAccepted,
                    "DECLINED" => ResponseStatus.Declined,
                    "NEEDS-ACTION" => ResponseStatus.NotResponded,
                    _ => ResponseStatus.None,
                };
            events.Add(new CalendarEvent(at, until, ShowAsOf(e, response), e.Summary, e.IsAllDay, response,
                // Outlook exports its categories; a focus category or subject marks focus time.
                e.Categories.Any(c => CalendarRules.MatchesFocusKeyword(c, focusKeywords))
                    || CalendarRules.MatchesFocusKeyword(e.Summary, focusKeywords),
                string.Equals(e.Status, "CANCELLED", StringComparison.OrdinalIgnoreCase)));
        }

        return events;
    }

    /// <summary>
    /// Outlook's own busy status when it wrote one, else transparency and status as RFC 5545 has
    /// them; an opaque, confirmed event is busy.
    /// </summary>
    private static ShowAs ShowAsOf(IcalEvent e, ResponseStatus response) =>
        (e.Properties["X-MICROSOFT-CDO-BUSYSTATUS"]?.Value as string)?.ToUpperInvariant() switch
        {
            "FREE" => ShowAs.Free,
            "TENTATIVE" => ShowAs.Tentative,
            "BUSY" => ShowAs.Busy,
            "OOF" => ShowAs.OutOfOffice,
            "WORKINGELSEWHERE" => ShowAs.WorkingElsewhere,
            _ when string.Equals(e.Transparency, "TRANSPARENT", StringComparison.OrdinalIgnoreCase) => ShowAs.Free,
            _ when string.Equals(e.Status, "TENTATIVE", StringComparison.OrdinalIgnoreCase)
                || response == ResponseStatus.TentativelyAccepted => ShowAs.Tentative,
            _ => ShowAs.Busy,
        };

    /// <summary>Times with a zone or in UTC are absolute; floating ones and dates belong to <paramref name="zone"/>.</summary>
    private static DateTimeOffset Instant(CalDateTime time, TimeZoneInfo zone)
    {
        if (time.IsFloating || !time.HasTime)
        {
            var local = DateTime.SpecifyKind(time.Value, DateTimeKind.Unspecified);
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }

        return new DateTimeOffset(time.AsUtc, TimeSpan.Zero);
    }
}
