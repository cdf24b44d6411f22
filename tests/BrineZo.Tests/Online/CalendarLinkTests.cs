using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Calendar;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Online;

public class CalendarLinkTests
{
    /// <summary>
    /// A Google-style secret calendar around 2025-03-04: a daily standup with a skipped and a moved
    /// day, focus, out-of-office, free, declined, cancelled and all-day events.
    /// </summary>
    internal const string Ics = """
        BEGIN:VCALENDAR
        VERSION:2.0
        X-WR-CALNAME:me@example.com
        BEGIN:VEVENT
        UID:standup
        DTSTART:20250106T100000Z
        DTEND:20250106T110000Z
        RRULE:FREQ=DAILY
        EXDATE:20250305T100000Z
        SUMMARY:Standup
        ATTENDEE;PARTSTAT=ACCEPTED:mailto:me@example.com
        END:VEVENT
        BEGIN:VEVENT
        UID:standup
        RECURRENCE-ID:20250306T100000Z
        DTSTART:20250306T140000Z
        DTEND:20250306T150000Z
        SUMMARY:Standup moved
        END:VEVENT
        BEGIN:VEVENT
        UID:deep
        DTSTART:20250304T120000Z
        DTEND:20250304T130000Z
        SUMMARY:Deep work
        CATEGORIES:Focus
        END:VEVENT
        BEGIN:VEVENT
        UID:trip
        DTSTART:20250304T130000Z
        DTEND:20250304T140000Z
        SUMMARY:Trip
        X-MICROSOFT-CDO-BUSYSTATUS:OOF
        END:VEVENT
        BEGIN:VEVENT
        UID:lunch
        DTSTART:20250304T150000Z
        DTEND:20250304T160000Z
        SUMMARY:Lunch
        TRANSP:TRANSPARENT
        END:VEVENT
        BEGIN:VEVENT
        UID:review
        DTSTART:20250304T160000Z
        DTEND:20250304T170000Z
        SUMMARY:Review
        ORGANIZER:mailto:boss@example.com
        ATTENDEE;PARTSTAT=DECLINED:mailto:me@example.com
        END:VEVENT
        BEGIN:VEVENT
        UID:gone
        DTSTART:20250304T170000Z
        DTEND:20250304T180000Z
        STATUS:CANCELLED
        SUMMARY:Gone
        END:VEVENT
        BEGIN:VEVENT
        UID:holiday
        DTSTART;VALUE=DATE:20250305
        DTEND;VALUE=DATE:20250306
        SUMMARY:Holiday
        END:VEVENT
        END:VCALENDAR
        """;

    static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 30, 0, TimeSpan.Zero);

    static IReadOnlySet<string> SignalsAt(CalendarFeed feed, DateTimeOffset at) =>
        feed.Evaluate(at, new AppSettings().ToCalendarRules()).Signals;

    [Fact]
    public void ParserExpandsRepeatsAndReadsEachEventsMeaning()
    {
        var events = IcsParser.Parse(Ics, Now, new DateTimeOffset(2025, 3, 6, 16, 0, 0, TimeSpan.Zero), ["Focus"], TimeZoneInfo.Utc);

        string Row(CalendarEvent e) => $"{e.Subject} {e.Start:MM-dd HH:mm} {e.ShowAs} {e.Response} {e.IsAllDay} {e.IsFocusTime} {e.IsCancelled}";
        Assert.Equal(new[]
        {
            "Standup 03-04 10:00 Busy Accepted False False False",
            "Deep work 03-04 12:00 Busy None False True False",
            "Trip 03-04 13:00 OutOfOffice None False False False",
            "Lunch 03-04 15:00 Free None False False False",
            "Review 03-04 16:00 Busy Declined False False False",
            "Gone 03-04 17:00 Busy None False False True",
            "Holiday 03-05 00:00 Busy None True False False",
            "Standup moved 03-06 14:00 Busy None False False False",
        }, events.OrderBy(e => e.Start).Select(Row));
    }

    [Theory]
    [InlineData("<!doctype html><p>Sign in</p>")]
    [InlineData("{\"events\": []}")]
    [InlineData("")]
    public void ParserThrowsOnTextThatIsNoCalendar(string text) =>
        Assert.ThrowsAny<Exception>(() => IcsParser.Parse(text, Now, Now.AddDays(1), [], null));

    [Fact]
    public async Task AddedLinkLightsTheFeedAndA304KeepsItsEvents()
    {
        var (cert, http) = Peer.Tls();
        using var peer = new Peer(r => r.Header("if-none-match") == "\"v1\""
            ? new Peer.Reply(304)
            : new Peer.Reply(200, Ics, ("ETag", "\"v1\"")), cert);
        var time = new FakeTimeProvider(Now);
        var feed = new CalendarFeed();
        var secrets = new MemorySecrets();
        await using var source = new CalendarLinkSource(secrets, feed, new AppSettings(), http, time);

        var url = new Uri(peer.Base, "cal/basic.ics").AbsoluteUri;
        var test = await source.TestAsync(url);
        Assert.True(test.Ok, test.Message);
        Assert.Equal(7, test.EventsToday);
        Assert.Empty(secrets.ReadText(SecretKind.CalendarLinkUrl) ?? "");

        var added = await source.AddAsync(url);
        Assert.True(added.Ok);
        Assert.Contains(url, secrets.ReadText(SecretKind.CalendarLinkUrl));
        Assert.Equal(["Busy"], SignalsAt(feed, Now));
        Assert.Equal(SourceHealth.Ok, source.State.Health);
        Assert.StartsWith("Busy until", source.State.Detail);

        time.Advance(TimeSpan.FromHours(2));
        await source.FetchAsync();
        Assert.Equal("\"v1\"", peer.Seen.Last().Header("if-none-match"));
        Assert.Equal(["Focus"], SignalsAt(feed, time.GetUtcNow()));
        Assert.Equal(["OutOfOffice"], SignalsAt(feed, Now.AddHours(3)));
        Assert.Equal(SourceHealth.Ok, source.Links.Single().Health);
    }

    [Theory]
    [InlineData(404, "", "not found")]
    [InlineData(401, "", "refused access")]
    [InlineData(403, "", "refused access")]
    [InlineData(500, "", "returned 500")]
    [InlineData(200, "<html><body>Log in</body></html>", "not with a calendar")]
    public async Task TestSaysWhyALinkIsRefused(int status, string body, string message)
    {
        var (cert, http) = Peer.Tls();
        using var peer = new Peer(_ => new Peer.Reply(status, body), cert);
        var secrets = new MemorySecrets();
        await using var source = new CalendarLinkSource(secrets, new CalendarFeed(), new AppSettings(), http, new FakeTimeProvider(Now));

        var check = await source.AddAsync(new Uri(peer.Base, "x.ics").AbsoluteUri);
        Assert.False(check.Ok);
        Assert.Contains(message, check.Message, StringComparison.OrdinalIgnoreCase);
        Assert.Null(secrets.Read(SecretKind.CalendarLinkUrl));
    }

    [Fact]
    public async Task AFailingStoredLinkKeepsItsEventsAndNamesTheTrouble()
    {
        var reply = new Peer.Reply(200, Ics);
        using var peer = new Peer(_ => reply);
        var feed = new CalendarFeed();
        var secrets = new MemorySecrets();
        // A stored link is fetched as stored, so plain http serves here.
        secrets.WriteText(SecretKind.CalendarLinkUrl, new Uri(peer.Base, "cal.ics").AbsoluteUri);
        await using var source = new CalendarLinkSource(secrets, feed, new AppSettings(), time: new FakeTimeProvider(Now));

        await source.FetchAsync();
        Assert.Equal(SourceHealth.Ok, source.State.Health);

        reply = new Peer.Reply(200, "<html>moved</html>");
        await source.FetchAsync();
        Assert.Equal(("Not a calendar link", SourceHealth.Error), (source.Links.Single().Status, source.Links.Single().Health));
        Assert.Equal(["Busy"], SignalsAt(feed, Now));

        reply = new Peer.Reply(404);
        await source.FetchAsync();
        Assert.StartsWith("Can't reach since", source.Links.Single().Status);
        Assert.Equal(SourceHealth.Error, source.State.Health);
        Assert.Equal(["Busy"], SignalsAt(feed, Now));
    }
}
