using BrineZo.Core.Calendar;

namespace BrineZo.Sources.Online.Google;

/// <summary>The outcome of one Google Calendar read: the events plus the calendar's display name.</summary>
/// <param name="Events">The events read from the calendar.</param>
/// <param name="CalendarName">The name of the calendar.</param>
public sealed record GoogleCalendarRead(IReadOnlyList<CalendarEvent> Events, string CalendarName);
