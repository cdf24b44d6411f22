using System.Collections.Concurrent;
using BrineZo.Core;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Teams;
using StandIns;
using StandIns.Teams;

namespace BrineZo.Tests.StandIns;

/// <summary>The Teams source against the stand-in of Teams' local API, as the program runs it.</summary>
public sealed class TeamsTests
{
    [Fact]
    public async Task A_meeting_shows_pairing_keeps_the_token_and_the_API_switched_off_blocks()
    {
        await using var teams = TeamsStandIn.Build(0);
        await teams.StartAsync();
        using var http = new HttpClient { BaseAddress = teams.Address() };
        async Task<bool> Control(string query) { (await http.PostAsync("control?" + query, null)).EnsureSuccessStatusCode(); return true; }
        var secrets = new Secrets();
        var signals = "";
        await using var source = new TeamsLocalSource(secrets, "1.0", () => true, teams.Address().Port)
        { RetryDelay = TimeSpan.FromMilliseconds(50) };
        source.Reported += (id, s) => { if (id == SourceId.TeamsLocal) signals = string.Join(",", s); };
        await source.StartAsync();

        await Until(() => Task.FromResult(source.IsConnected));
        await Control("meeting=on");
        await Until(() => Task.FromResult(signals == "InMeeting"));

        await source.PairAsync();
        Assert.Equal(TeamsPairing.Waiting, source.Pairing);
        // The person allows it in Teams once its prompt is up.
        await Until(async () => await Control("allow=true") && source.Pairing == TeamsPairing.Paired);
        Assert.False(string.IsNullOrEmpty(secrets.ReadText(SecretKind.TeamsPairingToken)));

        await Control("video=on&sharing=on");
        await Until(() => Task.FromResult(signals == "InMeeting,Sharing,CameraOn"));

        await Control("api=off");
        await Until(() => Task.FromResult(source.State.Health == SourceHealth.Blocked && signals == ""));
    }

    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 250; i++)
        {
            if (await done()) return;
            await Task.Delay(20);
        }
        Assert.Fail("the condition never came true");
    }

    private sealed class Secrets : ISecretStore
    {
        private readonly ConcurrentDictionary<SecretKind, byte[]> _items = new();
        public byte[]? Read(SecretKind kind) => _items.GetValueOrDefault(kind);
        public void Write(SecretKind kind, byte[] value) => _items[kind] = value;
        public void Delete(SecretKind kind) => _items.TryRemove(kind, out _);
    }
}
