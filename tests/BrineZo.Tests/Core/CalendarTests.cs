using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.Core;

/// <summary>Calendar signals: what events hold at an instant under the user's rules.</summary>
public sealed class CalendarTests
{
    private static readonly DateTimeOffset Ten = new(2025, 3, 4, 10, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(ShowAs.Busy, null, false, ResponseStatus.Accepted, false, false, "Busy")]
    [InlineData(ShowAs.OutOfOffice, null, false, ResponseStatus.None, false, false, "OutOfOffice")]
    [InlineData(ShowAs.Tentative, null, false, ResponseStatus.None, false, false, null)]
    [InlineData(ShowAs.Tentative, null, false, ResponseStatus.None, true, false, "Tentative")]
    [InlineData(ShowAs.Busy, null, true, ResponseStatus.None, false, false, null)]
    [InlineData(ShowAs.Busy, null, true, ResponseStatus.None, false, true, "Busy")]
    [InlineData(ShowAs.Busy, "Deep WORK (no calls)", false, ResponseStatus.None, false, false, "Focus")]
    [InlineData(ShowAs.Free, "focus block", false, ResponseStatus.None, false, false, "Focus")]
    [InlineData(ShowAs.Busy, "🎧 Heads down", false, ResponseStatus.None, false, false, "Focus")]
    [InlineData(ShowAs.Busy, "Unfocused sync", false, ResponseStatus.None, false, false, "Busy")]
    [InlineData(ShowAs.Busy, "Focus", false, ResponseStatus.Declined, false, false, null)]
    [InlineData(ShowAs.Unknown, null, false, ResponseStatus.None, false, false, null)]
    public void An_event_gives_the_signal_the_rules_say(
        ShowAs showAs, string? subject, bool allDay, ResponseStatus response, bool tentative, bool includeAllDay, string? signal)
    {
        var rules = new AppSettings
        {
            Calendar = new CalendarSection { IncludeTentative = tentative, IncludeAllDay = includeAllDay, FocusKeywords = ["focus", "deep work", "🎧", " "] },
        }.ToCalendarRules();
        var e = new CalendarEvent(Ten.AddMinutes(-30), Ten.AddMinutes(30), showAs, subject, allDay, response);

        Assert.Equal(signal is null ? [] : [signal], CalendarRules.ActiveSignals([e], Ten, rules));
    }

    [Fact]
    public void The_feed_merges_providers_says_until_when_busy_and_reports_changes()
    {
        var feed = new CalendarFeed();
        var changes = 0;
        feed.Changed += () => changes++;
        var rules = new CalendarRuleSettings();

        feed.Update(CalendarProvider.Google,
        [
            new(Ten.AddHours(-1), Ten, ShowAs.Busy, "Ended at ten"),
            new(Ten, Ten.AddHours(1), ShowAs.Busy, "Standup"),
            new(Ten, Ten.AddHours(3), ShowAs.Free, "Lunch", IsCancelled: true),
        ]);
        feed.Update(CalendarProvider.Link,
        [
            new(Ten.AddMinutes(-30), Ten.AddHours(2), ShowAs.WorkingElsewhere, "Office"),
            new(Ten.AddMinutes(30), Ten.AddHours(1.5), ShowAs.Busy, "Review", IsFocusTime: true),
        ]);

        var now = feed.Evaluate(Ten.AddMinutes(45), rules);
        Assert.Equal(["Busy", "Focus", "WorkingElsewhere"], now.Signals.Order());
        Assert.Equal(Ten.AddHours(1.5), now.Until);

        feed.Remove(CalendarProvider.Google);
        feed.Remove(CalendarProvider.Outlook);
        Assert.Equal(3, changes);
        var later = feed.Evaluate(Ten.AddHours(1.75), rules);
        Assert.Equal(["WorkingElsewhere"], later.Signals);
        Assert.Null(later.Until);
        Assert.Equal(["Office", "Review"], feed.Subjects());
    }
}
