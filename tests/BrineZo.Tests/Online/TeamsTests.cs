using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using BrineZo.Core;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Teams;

namespace BrineZo.Tests.Online;

public class TeamsTests
{
    const string Meeting = """
        {"meetingUpdate": {"meetingState": {"isInMeeting": true, "isVideoOn": true, "isSharing": true, "isMuted": false},
         "meetingPermissions": {"canPair": false}}}
        """;

    /// <summary>Teams' local API: takes the query, sends <paramref name="messages"/>, holds the line until the client goes.</summary>
    static Peer Teams(ConcurrentQueue<string> received, params string[] messages) => new(_ => new Peer.Reply(404), socket: async (_, ws) =>
    {
        var buffer = new byte[4096];
        var query = await ws.ReceiveAsync(buffer, CancellationToken.None);
        received.Enqueue(Encoding.UTF8.GetString(buffer, 0, query.Count));
        foreach (var m in messages) await ws.SendAsync(Encoding.UTF8.GetBytes(m), WebSocketMessageType.Text, true, CancellationToken.None);
        while ((await ws.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close) { }
    });

    static TeamsLocalSource Make(MemorySecrets secrets, int port, ConcurrentQueue<(SourceId, string)> reports, string? logFolder = null)
    {
        var source = new TeamsLocalSource(secrets, "1.2.3", () => true, port)
        {
            RetryDelay = TimeSpan.FromMilliseconds(50),
            LogFolder = logFolder,
            LogInterval = TimeSpan.FromMilliseconds(20),
            MicInUse = () => true,
        };
        source.Reported += (id, signals) => reports.Enqueue((id, string.Join(",", signals)));
        return source;
    }

    static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task MeetingCameraAndSharingLightUnderTeamsLocalAndThePairingTokenIsStored()
    {
        var received = new ConcurrentQueue<string>();
        using var peer = Teams(received, Meeting, """{"tokenRefresh": "tok-1"}""");
        var secrets = new MemorySecrets();
        var reports = new ConcurrentQueue<(SourceId, string)>();
        await using var source = Make(secrets, peer.Port, reports);

        await source.StartAsync();
        await Wait.Until(() => secrets.ReadText(SecretKind.TeamsPairingToken) == "tok-1");

        Assert.Contains((SourceId.TeamsLocal, "InMeeting,Sharing,CameraOn"), reports);
        Assert.Contains("\"action\":\"query-state\"", received.Single());
        Assert.Equal("1.2.3", peer.Seen.Single().Query["app-version"]);
        Assert.Equal((SourceHealth.Ok, "Paired"), (source.State.Health, source.State.Detail));
        Assert.Equal(TeamsPairing.Paired, source.Pairing);
    }

    [Fact]
    public async Task StartsAgainAfterStopWithTheStoredToken()
    {
        var received = new ConcurrentQueue<string>();
        using var peer = Teams(received, Meeting);
        var secrets = new MemorySecrets();
        secrets.WriteText(SecretKind.TeamsPairingToken, "tok-1");
        var reports = new ConcurrentQueue<(SourceId, string)>();
        await using var source = Make(secrets, peer.Port, reports);

        await source.StartAsync();
        await Wait.Until(() => reports.Contains((SourceId.TeamsLocal, "InMeeting,Sharing,CameraOn")));
        await source.StopAsync();
        Assert.Equal((SourceId.TeamsLocal, ""), reports.Last());

        await source.StartAsync();
        await Wait.Until(() => received.Count == 2 && reports.Last().Item2 != "");
        Assert.All(peer.Seen, r => Assert.Equal("tok-1", r.Query["token"]));
    }

    [Fact]
    public async Task TeamsSayingItsApiIsDisabledReadsAsApiOff()
    {
        using var peer = Teams(new(), """{"errorMsg": "The third-party app API is disabled"}""");
        await using var source = Make(new MemorySecrets(), peer.Port, new());

        await source.StartAsync();
        await Wait.Until(() => source.State.Health == SourceHealth.Blocked);
        Assert.Equal("Third-party app API is off in Teams", source.State.Detail);
    }

    [Fact]
    public async Task WithTheApiOffTheLogGivesTheStatusAndDndWithTheMicOnIsPresenting()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "MSTeams_2025-03-04_10-00-00.00.log"),
                "x UserDataCrossCloudModule: availability: DoNotDisturb, reason\n");
            var reports = new ConcurrentQueue<(SourceId, string)>();
            await using var source = Make(new MemorySecrets(), ClosedPort(), reports, folder);

            await source.StartAsync();
            await Wait.Until(() => source.State.Detail == "Presenting · from Teams' log");
            Assert.Equal(SourceHealth.Ok, source.State.Health);
            Assert.Contains((SourceId.TeamsLog, "Presenting"), reports);
            await source.StopAsync();
            Assert.Equal((SourceId.TeamsLog, ""), reports.Last(r => r.Item1 == SourceId.TeamsLog));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void LogReaderFollowsAppendsSplitLinesAndANewFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var first = Path.Combine(folder, "MSTeams_2025-03-04_10-00-00.00.log");
            const string Crumb = "2025-03-04 UserDataCrossCloudModule: availability: ";
            File.WriteAllText(first, Crumb + "Busy\nunrelated availability: Away\n");
            var reader = new TeamsLogReader(folder);
            Assert.Equal("Busy", reader.Poll());

            File.AppendAllText(first, Crumb + "BeRightBack\n" + Crumb + "DoNotDis");
            Assert.Equal("BeRightBack", reader.Poll());
            File.AppendAllText(first, "turb\n" + Crumb + "Sleeping\n");
            Assert.Equal("DoNotDisturb", reader.Poll());

            File.WriteAllText(Path.Combine(folder, "MSTeams_2025-03-04_11-00-00.00.log"), Crumb + "Available\n");
            Assert.Equal("Available", reader.Poll());
        }
        finally { Directory.Delete(folder, true); }
    }
}
