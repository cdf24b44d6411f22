namespace BrineZo.Sources.Online.Calendar;

using BrineZo.Core.Sources;

/// <summary>One saved calendar link (masked, for display).</summary>
public sealed record CalendarLinkInfo(string Id, string Label, string Masked, SourceHealth Health, string Status);

/// <summary>Result of checking one link by reading its live calendar.</summary>
public sealed record CalendarLinkCheck(bool Ok, string Message, int EventsToday = 0, string? Label = null);
