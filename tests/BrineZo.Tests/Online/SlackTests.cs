using System.Security.Cryptography;
using System.Text;
using BrineZo.Core;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Slack;
using Microsoft.Extensions.Time.Testing;

namespace BrineZo.Tests.Online;

public class SlackTests
{
    static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 30, 0, TimeSpan.Zero);
    const string Stored = """{"access":"xoxp-1","refresh":"xoxe-1","expires":"2025-03-05T10:30:00+00:00","team":"Acme","user":"U1"}""";

    /// <summary>Slack's authorize page and the three API methods BrineZo calls, with replies a test can swap.</summary>
    sealed class Slack
    {
        public string? Challenge;
        public Func<Peer.Reply> Profile = () => new(200, """{"ok": true, "profile": {"huddle_state": "in_a_huddle"}}""");
        public Func<Peer.Reply> Dnd = () => new(200, """{"ok": true, "dnd_enabled": false, "snooze_enabled": false}""");

        public Peer.Reply Handle(Peer.Request r) => r.Path switch
        {
            "/oauth/v2/authorize" when r.Query["client_id"] == "cid" && r.Query["user_scope"] == "users.profile:read,dnd:read" =>
                Redirect(r),
            "/api/oauth.v2.access" when r.Form.GetValueOrDefault("grant_type") == "refresh_token" && r.Form["refresh_token"] == "xoxe-1" =>
                new(200, """{"ok": true, "authed_user": {"access_token": "xoxp-2", "refresh_token": "xoxe-2", "expires_in": 43200}}"""),
            "/api/oauth.v2.access" when r.Form.GetValueOrDefault("code") == "c1" && Pkce(r.Form["code_verifier"]) == Challenge =>
                new(200, """{"ok": true, "authed_user": {"id": "U1", "access_token": "xoxp-1", "refresh_token": "xoxe-1", "expires_in": 43200}, "team": {"name": "Acme"}}"""),
            "/api/oauth.v2.access" => new(200, """{"ok": false, "error": "invalid_code"}"""),
            "/api/users.profile.get" => Profile(),
            "/api/dnd.info" => Dnd(),
            _ => new(404),
        };

        Peer.Reply Redirect(Peer.Request r)
        {
            Challenge = r.Query["code_challenge"];
            return new(302, "", ("Location", $"{r.Query["redirect_uri"]}?code=c1&state={r.Query["state"]}"));
        }

        static string Pkce(string verifier) => Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static (SlackSource Source, MemorySecrets Secrets, FakeTimeProvider Time, List<(SourceId, string)> Reports) Make(Peer peer,
        HttpClient? http = null)
    {
        var client = new SlackClient(http ?? new HttpClient(), "cid", new Uri(peer.Base, "api/"), new Uri(peer.Base, "oauth/v2/authorize"));
        var (secrets, time, reports) = (new MemorySecrets(), new FakeTimeProvider(Now), new List<(SourceId, string)>());
        var source = new SlackSource(client, secrets, Wait.Browser([]), time: time);
        source.Reported += (id, signals) => reports.Add((id, string.Join(",", signals)));
        return (source, secrets, time, reports);
    }

    [Fact]
    public async Task SignInExchangesTheCodeAndAHuddleReadsAsOnACall()
    {
        var slack = new Slack();
        using var peer = new Peer(slack.Handle);
        var (source, secrets, _, reports) = Make(peer);

        Assert.Equal(SlackProblem.None, await source.SignInAsync());

        Assert.Contains("\"access\":\"xoxp-1\"", secrets.ReadText(SecretKind.SlackTokens));
        Assert.Equal("Acme", source.Workspace);
        Assert.Equal((SourceId.Slack, "Huddle"), reports.Last());
        Assert.Equal((SourceHealth.Ok, "In a huddle"), (source.State.Health, source.State.Detail));
        Assert.Equal("Bearer xoxp-1", peer.Seen.Last().Header("authorization"));
    }

    [Theory]
    [InlineData("""{"ok": true, "snooze_enabled": true, "snooze_endtime": 1741086000}""", "Dnd")]
    [InlineData("""{"ok": true, "snooze_enabled": true, "snooze_endtime": 1741084200}""", "")]
    [InlineData("""{"ok": true, "dnd_enabled": true, "next_dnd_start_ts": 1741080000, "next_dnd_end_ts": 1741090000}""", "Dnd")]
    [InlineData("""{"ok": true, "dnd_enabled": true, "next_dnd_start_ts": 1741090000, "next_dnd_end_ts": 1741100000}""", "")]
    public async Task DoNotDisturbAndSnoozeCountWhileTheyLast(string dnd, string expected)
    {
        var slack = new Slack { Profile = () => new(200, """{"ok": true, "profile": {}}"""), Dnd = () => new(200, dnd) };
        using var peer = new Peer(slack.Handle);
        var (source, secrets, _, reports) = Make(peer);
        secrets.WriteText(SecretKind.SlackTokens, Stored);

        await source.PollOnceAsync();

        Assert.Equal((SourceId.Slack, expected), reports.Single());
        Assert.Equal(expected == "" ? "No huddle" : "Do not disturb", source.State.Detail);
    }

    [Fact]
    public async Task ATokenNearItsExpiryIsRefreshedAndStored()
    {
        var slack = new Slack();
        using var peer = new Peer(slack.Handle);
        var (source, secrets, _, _) = Make(peer);
        secrets.WriteText(SecretKind.SlackTokens, Stored.Replace("2025-03-05T10:30", "2025-03-04T10:32"));

        await source.PollOnceAsync();

        var stored = secrets.ReadText(SecretKind.SlackTokens)!;
        Assert.Contains("\"access\":\"xoxp-2\"", stored);
        Assert.Contains("\"refresh\":\"xoxe-2\"", stored);
        Assert.Contains("\"team\":\"Acme\"", stored);
        Assert.Equal("Bearer xoxp-2", peer.Seen.Last().Header("authorization"));
    }

    [Theory]
    [InlineData(200, """{"ok": false, "error": "token_revoked"}""", SourceHealth.NeedsSignIn, "")]
    [InlineData(200, """{"ok": false, "error": "team_approval_required"}""", SourceHealth.Blocked, "Huddle")]
    [InlineData(200, """{"ok": false, "error": "internal_error"}""", SourceHealth.Error, "Huddle")]
    [InlineData(429, "", SourceHealth.Ok, "Huddle")]
    public async Task AFailedPollSaysWhatItNeedsAndOnlyALostSignInClearsTheSignals(int status, string body,
        SourceHealth health, string signals)
    {
        var slack = new Slack();
        using var peer = new Peer(slack.Handle);
        var (source, secrets, time, reports) = Make(peer);
        secrets.WriteText(SecretKind.SlackTokens, Stored);
        await source.PollOnceAsync();

        slack.Profile = () => new(status, body);
        time.Advance(SlackSource.PollInterval);
        await source.PollOnceAsync();

        Assert.Equal(health, source.State.Health);
        Assert.Equal((SourceId.Slack, signals), reports.Last());
        Assert.Equal(health is SourceHealth.Ok, source.SignedIn);
    }

    [Fact]
    public async Task APollThatTimesOutLeavesTheLoopPolling()
    {
        var slack = new Slack();
        var (profile, calls) = (slack.Profile, 0);
        slack.Profile = () => { if (Interlocked.Increment(ref calls) == 1) Thread.Sleep(1000); return profile(); };
        using var peer = new Peer(slack.Handle);
        var (source, secrets, time, reports) = Make(peer, new HttpClient { Timeout = TimeSpan.FromMilliseconds(200) });
        secrets.WriteText(SecretKind.SlackTokens, Stored);

        await source.StartAsync();
        await Wait.Until(() => { time.Advance(TimeSpan.FromSeconds(5)); return reports.Count > 0; });
        await source.StopAsync();

        Assert.Equal((SourceId.Slack, "Huddle"), reports.Single());
    }
}
