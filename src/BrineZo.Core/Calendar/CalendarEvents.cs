/*
 * Immutable records describing one calendar event and the settings that decide which events count
 * when rules are evaluated.
 */
namespace BrineZo.Core.Calendar;

public sealed record CalendarEvent(
    DateTimeOffset Start,
    DateTimeOffset End,
    ShowAs ShowAs,
    string? Subject = null,
    bool IsAllDay = false,
    ResponseStatus Response = ResponseStatus.None,
    bool IsFocusTime = false,
    bool IsCancelled = false);

public sealed record CalendarRuleSettings
{
    public bool IncludeTentative { get; init; }
    public bool IncludeAllDay { get; init; }
    /// <summary>
    /// Defaults to the single keyword "Focus" when no list is supplied at init.
    /// </summary>
    public IReadOnlyList<string> FocusKeywords { get; init; } = ["Focus"];
}
