using System.Text.Json.Nodes;
using BrineZo.App.Agents;
using BrineZo.Core;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.AppServices;

/// <summary>Agent hooks in temp config files, and session files turning into signals.</summary>
public sealed class AgentSourceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-agents-").FullName;
    private readonly AgentPaths _paths;

    public AgentSourceTests()
    {
        _paths = new AgentPaths(Path.Combine(_dir, ".claude"), Path.Combine(_dir, ".codex"), Path.Combine(_dir, "agents"));
        Directory.CreateDirectory(_paths.ClaudeFolder);
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private AgentSource Source(string helperFolder) =>
        new(_paths, Path.Combine(_dir, helperFolder, AgentProtocol.HelperFileName), installedCopy: true, helperExists: _ => true);

    private string Settings() => File.ReadAllText(_paths.SettingsFile("claude"));

    [Fact]
    public void HooksAreConnectedRepairedAfterAMoveAndDisconnected()
    {
        var old = Source("old");
        Assert.True(old.Connect("claude").Ok);
        Assert.Equal(HookStatus.Connected, old.HookStatus("claude"));
        Assert.Contains(old.HelperPath.Replace("\\", "\\\\"), Settings());

        // The app moved: the hooks follow it; Codex, set to hooks but with none, is gone.
        var moved = Source("new");
        var settings = new AppSettings
        {
            Sources = new SourcesSection
            {
                Agents = AgentSettings.WithMode(AgentSettings.WithMode(new AgentsSection(), "claude", AgentConnection.Hooks),
                    "codex", AgentConnection.Hooks),
            },
        };
        Assert.Equal(["codex"], moved.Repair(settings));
        Assert.Equal(HookStatus.Connected, moved.HookStatus("claude"));
        Assert.DoesNotContain(old.HelperPath.Replace("\\", "\\\\"), Settings());
        Assert.Equal(AgentConnection.Off, AgentSettings.Disconnected(settings.Sources.Agents, ["codex"]).Tools.Codex.Mode);

        Assert.True(moved.Disconnect("claude").Ok);
        Assert.Equal(HookStatus.NotConnected, moved.HookStatus("claude"));
        Assert.Null(JsonNode.Parse(Settings())!["hooks"]?.AsObject().FirstOrDefault(h => h.Value!.ToJsonString().Contains("bm-agent")).Value);
    }

    [Fact]
    public void ASessionFileTurnsIntoWorkingThenWaitingAndTheToolStaysHeardAfterARestart()
    {
        var source = Source("app");
        var reports = new List<(SourceId Id, IReadOnlyCollection<string> Signals)>();
        source.Reported += (id, signals) => reports.Add((id, signals));

        Write(AgentState.Working);
        source.Check(slow: true);
        Write(AgentState.Waiting);
        source.Check();

        Assert.Equal([$"Agents:{string.Join(",", AgentRules.Signals(1, false))}", $"Agents:{string.Join(",", AgentRules.Signals(0, true))}"],
            reports.Select(r => $"{r.Id}:{string.Join(",", r.Signals)}"));
        Assert.True(source.HasHeardFrom("claude"));
        Assert.True(Source("app").HasHeardFrom("claude"));
        Assert.False(Source("app").HasHeardFrom("codex"));
    }

    private void Write(AgentState state)
    {
        Directory.CreateDirectory(_paths.AgentsFolder);
        File.WriteAllBytes(Path.Combine(_paths.AgentsFolder, AgentProtocol.FileName("claude", "s1")),
            AgentProtocol.Serialize(AgentProtocol.Set("claude", "s1", state, DateTimeOffset.UtcNow)));
    }
}
