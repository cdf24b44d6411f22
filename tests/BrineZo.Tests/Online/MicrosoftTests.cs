using System.Net;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Microsoft;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Online;

public class MicrosoftTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 30, 0, TimeSpan.Zero);

    /// <summary>The sign-in side, which MSAL does against Microsoft's real service; here it hands out set tokens.</summary>
    sealed class Auth : IMicrosoftAuth
    {
        public MsAccount? Account = new("me@contoso.com", "Me");
        public MsToken Silent = new("t1", MsProblem.None, null);
        public MsToken Interactive = new("t1", MsProblem.None, null);
        public bool Configured => true;
        public Task<MsAccount?> GetAccountAsync() => Task.FromResult(Account);
        public Task<MsToken> SignInAsync(CancellationToken ct) => Task.FromResult(Interactive);
        public Task<MsToken> AddCalendarConsentAsync(CancellationToken ct) => Task.FromResult(Interactive);
        public Task<MsToken> GetTokenSilentAsync(IReadOnlyList<string> scopes, CancellationToken ct) => Task.FromResult(Silent);
        public Task SignOutAsync() { Account = null; return Task.CompletedTask; }
    }

    sealed class Graph
    {
        public Func<Peer.Reply> Presence = () => new(200, """{"availability": "Busy", "activity": "InAMeeting"}""");

        public Peer.Reply Handle(Peer.Request r) => (r.Path, r.Query.GetValueOrDefault("page")) switch
        {
            _ when r.Header("authorization") != "Bearer t1" || r.Header("prefer") != "outlook.timezone=\"UTC\"" => new(401),
            ("/v1.0/me/presence", _) => Presence(),
            ("/v1.0/me/calendarView", null) => new(200, $$$"""
                {"value": [
                  {"subject": "Review", "start": {"dateTime": "2025-03-04T10:00:00.0000000", "timeZone": "UTC"},
                   "end": {"dateTime": "2025-03-04T11:00:00.0000000", "timeZone": "UTC"}, "showAs": "busy",
                   "responseStatus": {"response": "accepted"}},
                  {"subject": "Heads down", "categories": ["Focus time"], "start": {"dateTime": "2025-03-04T12:00:00.0000000"},
                   "end": {"dateTime": "2025-03-04T13:00:00.0000000"}, "showAs": "busy"}],
                 "@odata.nextLink": "http://127.0.0.1:{{{r.Header("host")!.Split(':')[1]}}}/v1.0/me/calendarView?page=2"}
                """),
            ("/v1.0/me/calendarView", "2") => new(200, """
                {"value": [{"subject": "Trip", "start": {"dateTime": "2025-03-04T14:00:00"}, "end": {"dateTime": "2025-03-04T18:00:00"},
                  "showAs": "oof", "isAllDay": false}]}
                """),
            _ => new(404),
        };
    }

    static (Microsoft365Source Source, CalendarFeed Feed, FakeTimeProvider Time, List<(SourceId, string)> Reports) Make(
        Peer peer, Auth auth, bool calendar = true)
    {
        var (feed, time, reports) = (new CalendarFeed(), new FakeTimeProvider(Now), new List<(SourceId, string)>());
        var settings = new AppSettings();
        settings = settings with { Sources = settings.Sources with { Microsoft = new MicrosoftSection { UseCalendar = calendar } } };
        var source = new Microsoft365Source(auth, new GraphClient(new HttpClient(), new Uri(peer.Base, "v1.0/")), feed, settings, time);
        source.Reported += (id, signals) => reports.Add((id, string.Join(",", signals)));
        return (source, feed, time, reports);
    }

    static IReadOnlySet<string> SignalsAt(CalendarFeed feed, DateTimeOffset at) =>
        feed.Evaluate(at, new AppSettings().ToCalendarRules()).Signals;

    [Fact]
    public async Task PresenceLightsTheMeterAndOutlookEventsReachTheFeed()
    {
        using var peer = new Peer(new Graph().Handle);
        var (source, feed, _, reports) = Make(peer, new Auth());

        await source.PollOnceAsync();

        Assert.Equal((SourceId.TeamsPresence, "InAMeeting"), reports.Single());
        Assert.Equal(Status.InAMeeting, LevelMap.Default.Resolve(Signal.TeamsPresence.Activity("InAMeeting")));
        Assert.Equal(["Busy"], SignalsAt(feed, Now));
        Assert.Equal(["Focus"], SignalsAt(feed, Now.AddHours(2)));
        Assert.Equal(["OutOfOffice"], SignalsAt(feed, Now.AddHours(5)));
        Assert.Equal((SourceHealth.Ok, "Signed in as Me"), (source.State.Health, source.State.Detail));
    }

    [Theory]
    [InlineData(MsProblem.PersonalAccount, 200, SourceHealth.NeedsSignIn, "")]
    [InlineData(MsProblem.None, 401, SourceHealth.NeedsSignIn, "")]
    [InlineData(MsProblem.None, 403, SourceHealth.NeedsSignIn, "")]
    [InlineData(MsProblem.None, 500, SourceHealth.Error, "InAMeeting")]
    [InlineData(MsProblem.None, 429, SourceHealth.Ok, "InAMeeting")]
    public async Task PresenceTroubleSaysWhatItNeeds(MsProblem silent, int status, SourceHealth health, string signals)
    {
        var graph = new Graph();
        using var peer = new Peer(graph.Handle);
        var auth = new Auth();
        var (source, _, time, reports) = Make(peer, auth, calendar: false);
        await source.PollOnceAsync();

        if (silent != MsProblem.None) auth.Silent = new MsToken(null, silent, "AADSTS50020");
        graph.Presence = () => new(status, """{"error": {"code": "Oops"}}""", ("Retry-After", "90"));
        time.Advance(Microsoft365Source.PresenceInterval);
        await source.PollOnceAsync();

        Assert.Equal(health, source.State.Health);
        Assert.Equal((SourceId.TeamsPresence, signals), reports.Last());
        if (silent == MsProblem.PersonalAccount) Assert.Equal("Work or school account needed", source.State.Detail);
    }

    [Fact]
    public async Task SignInConsentAndSignOut()
    {
        using var peer = new Peer(new Graph().Handle);
        var auth = new Auth { Account = null };
        var (source, feed, _, reports) = Make(peer, auth);
        await source.PollOnceAsync();
        Assert.Equal(SourceHealth.NotSetUp, source.State.Health);

        auth.Account = new("me@contoso.com", "Me");
        Assert.Equal(MsProblem.None, await source.SignInAsync());
        Assert.Equal("InAMeeting", reports.Last().Item2);

        auth.Interactive = new MsToken(null, MsProblem.NeedsAdminApproval, "AADSTS90094");
        Assert.Equal(MsProblem.NeedsAdminApproval, await source.AddCalendarConsentAsync());
        Assert.Equal((MsProblem.NeedsAdminApproval, MsProblem.None), (source.CalendarProblem, source.Problem));

        await source.SignOutAsync();
        Assert.Null(source.Account);
        Assert.Equal("", reports.Last().Item2);
        Assert.Empty(SignalsAt(feed, Now));
        Assert.Equal(SourceHealth.NotSetUp, source.State.Health);
    }
}
