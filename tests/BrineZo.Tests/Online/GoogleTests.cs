using System.Security.Cryptography;
using System.Text;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Google;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Online;

public class GoogleTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 30, 0, TimeSpan.Zero);
    const string Scope = "openid https://www.googleapis.com/auth/calendar.events.readonly";

    const string Events = """
        {"summary": "me@example.com", "items": [
          {"summary": "Standup", "start": {"dateTime": "2025-03-04T10:00:00Z"}, "end": {"dateTime": "2025-03-04T11:00:00Z"},
           "attendees": [{"email": "me@example.com", "self": true, "responseStatus": "accepted"}]},
          {"summary": "Heads down", "eventType": "focusTime", "start": {"dateTime": "2025-03-04T14:00:00+01:00"}, "end": {"dateTime": "2025-03-04T15:00:00+01:00"}},
          {"summary": "Away", "eventType": "outOfOffice", "start": {"dateTime": "2025-03-04T13:00:00Z"}, "end": {"dateTime": "2025-03-04T14:00:00Z"}},
          {"summary": "Dropped", "start": {"dateTime": "2025-03-04T10:00:00Z"}, "end": {"dateTime": "2025-03-04T11:00:00Z"},
           "attendees": [{"self": true, "responseStatus": "declined"}]}]}
        """;

    /// <summary>Google's sign-in, token, revoke and calendar endpoints, with replies a test can swap.</summary>
    sealed class Google
    {
        public string? Challenge;
        public Func<Peer.Reply> Token = () => new(200, $$"""{"access_token": "a2", "expires_in": 3600, "scope": "{{Scope}}"}""");
        public Func<Peer.Reply> Calendar = () => new(200, Events);

        public Peer.Reply Handle(Peer.Request r)
        {
            switch (r.Path)
            {
                case "/o/oauth2/v2/auth" when r.Query["client_id"] == "cid" && r.Query["code_challenge_method"] == "S256":
                    Challenge = r.Query["code_challenge"];
                    return new(302, "", ("Location", $"{r.Query["redirect_uri"]}?code=c1&state={r.Query["state"]}"));
                case "/token" when r.Form["grant_type"] == "authorization_code":
                    var verified = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(r.Form["code_verifier"])))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_') == Challenge && r.Form["code"] == "c1";
                    return verified
                        ? new(200, $$"""{"access_token": "a1", "expires_in": 3600, "refresh_token": "r1", "scope": "{{Scope}}"}""")
                        : new(400, """{"error": "invalid_grant"}""");
                case "/token" when r.Form["grant_type"] == "refresh_token" && r.Form["refresh_token"] == "r1":
                    return Token();
                case "/revoke":
                    return new(200);
                case "/calendar/v3/calendars/primary/events":
                    return Calendar();
                default:
                    return new(400, """{"error": "invalid_request"}""");
            }
        }
    }

    static (GoogleCalendarSource Source, CalendarFeed Feed, MemorySecrets Secrets, FakeTimeProvider Time) Make(Peer peer, List<Task> visits)
    {
        var http = new HttpClient();
        var (feed, secrets, time) = (new CalendarFeed(), new MemorySecrets(), new FakeTimeProvider(Now));
        var source = new GoogleCalendarSource(new GoogleOAuthClient(http, new GoogleOptions("cid", null, peer.Base, peer.Base)),
            new GoogleCalendarClient(http, peer.Base), secrets, feed, new AppSettings(), Wait.Browser(visits), time);
        return (source, feed, secrets, time);
    }

    static IReadOnlySet<string> SignalsAt(CalendarFeed feed, DateTimeOffset at) =>
        feed.Evaluate(at, new AppSettings().ToCalendarRules()).Signals;

    [Fact]
    public async Task SignInExchangesReadsAndRefreshesThenSignOutRevokes()
    {
        var google = new Google();
        using var peer = new Peer(google.Handle);
        var visits = new List<Task>();
        var (source, feed, secrets, time) = Make(peer, visits);

        Assert.Equal(GoogleProblem.None, await source.SignInAsync());
        Assert.Equal("""{"refresh":"r1","calendar":"me@example.com"}""", secrets.ReadText(SecretKind.GoogleTokens));
        Assert.Equal("me@example.com", source.Account);
        Assert.Equal(["Busy"], SignalsAt(feed, Now));
        Assert.Equal(["Focus", "OutOfOffice"], SignalsAt(feed, Now.AddHours(2.75)).Order());
        Assert.StartsWith("Busy until", source.State.Detail);
        var read = peer.Seen.Last(r => r.Path.EndsWith("/events"));
        Assert.Equal(("Bearer a1", "2025-03-04T09:30:00.0000000+00:00"), (read.Header("authorization"), read.Query["timeMin"]));

        // An hour on, the access token is refreshed with the stored refresh token and the read uses the new one.
        time.Advance(TimeSpan.FromHours(1));
        await source.PollOnceAsync();
        Assert.Equal("Bearer a2", peer.Seen.Last(r => r.Path.EndsWith("/events")).Header("authorization"));
        Assert.Contains("\"r1\"", secrets.ReadText(SecretKind.GoogleTokens));
        Assert.Equal(GoogleProblem.None, source.Problem);

        await source.SignOutAsync();
        Assert.Equal("r1", peer.Seen.Last().Form["token"]);
        Assert.Null(secrets.Read(SecretKind.GoogleTokens));
        Assert.Empty(SignalsAt(feed, Now));
        Assert.Equal(SourceHealth.NotSetUp, source.State.Health);
    }

    [Theory]
    [InlineData("token", 400, """{"error": "invalid_grant"}""", null, GoogleProblem.NeedsSignInAgain)]
    [InlineData("token", 200, """{"access_token": "a2", "expires_in": 3600, "scope": "openid email"}""", null, GoogleProblem.NotGranted)]
    [InlineData("events", 401, """{"error": {"errors": [{"reason": "authError"}]}}""", null, GoogleProblem.NeedsSignInAgain)]
    [InlineData("events", 403, """{"error": {"errors": [{"reason": "insufficientPermissions"}]}}""", null, GoogleProblem.NotGranted)]
    [InlineData("events", 403, """{"error": {"errors": [{"reason": "rateLimitExceeded"}]}}""", null, GoogleProblem.RateLimited)]
    [InlineData("events", 429, "", "120", GoogleProblem.RateLimited)]
    [InlineData("events", 200, "not json", null, GoogleProblem.Error)]
    public async Task ReadFailuresBecomeProblems(string where, int status, string body, string? retryAfter, GoogleProblem expected)
    {
        var google = new Google();
        var reply = () => retryAfter is null ? new Peer.Reply(status, body) : new Peer.Reply(status, body, ("Retry-After", retryAfter));
        if (where == "token") google.Token = reply; else google.Calendar = reply;
        using var peer = new Peer(google.Handle);
        var (source, feed, secrets, time) = Make(peer, []);
        secrets.WriteText(SecretKind.GoogleTokens, """{"refresh":"r1","calendar":"me@example.com"}""");

        await source.PollOnceAsync();

        Assert.Equal(expected, source.Problem);
        var signInAgain = expected is GoogleProblem.NeedsSignInAgain or GoogleProblem.NotGranted;
        Assert.Equal(signInAgain ? SourceHealth.NeedsSignIn : expected == GoogleProblem.Error ? SourceHealth.Error : SourceHealth.Ok,
            source.State.Health);
        // A rate limit waits as long as Google asked, else the first back-off step.
        Assert.Equal(Now + TimeSpan.FromSeconds(int.Parse(retryAfter ?? "60")), source.NextPoll);
        Assert.Empty(SignalsAt(feed, Now));

        // Needing a sign-in stops the reads; a passing trouble reads again once due.
        var seen = peer.Seen.Count;
        time.Advance(TimeSpan.FromMinutes(3));
        await source.PollOnceAsync();
        Assert.Equal(signInAgain, peer.Seen.Count == seen);
    }
}
