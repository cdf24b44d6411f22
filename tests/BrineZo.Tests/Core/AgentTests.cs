using BrineZo.Core;
using BrineZo.Core.Agents;

namespace BrineZo.Tests.Core;

/// <summary>"N working / waiting": session files and transcripts into counts, signals and a level.</summary>
public sealed class AgentTests : IDisposable
{
    private static readonly DateTimeOffset Now = new(2025, 3, 4, 10, 0, 0, TimeSpan.Zero);
    private readonly TempFolder _dir = new();

    public void Dispose() => _dir.Dispose();

    private string Write(string name, byte[] bytes, double ageMinutes)
    {
        var path = _dir.File(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        File.SetLastWriteTimeUtc(path, Now.AddMinutes(-ageMinutes).UtcDateTime);
        return path;
    }

    private static byte[] State(string tool, string session, AgentState state, double ageMinutes) =>
        AgentProtocol.Serialize(new AgentProtocol.StateFile(tool, session, state, Now.AddMinutes(-ageMinutes)));

    private string Session(string tool, string session, AgentState state, double ageMinutes) =>
        Write(AgentProtocol.FileName(tool, session), State(tool, session, state, ageMinutes), ageMinutes);

    [Fact]
    public void Session_files_count_into_signals_that_light_a_level_and_leftovers_go()
    {
        Session("claude", "a1", AgentState.Working, 1);
        Session("claude", "a2", AgentState.Finished, 1);
        Session("codex", "b1", AgentState.Waiting, 1);
        Session("codex", "b2", AgentState.Working, 1);
        string[] gone =
        [
            Session("codex", "b3", AgentState.End, 1),
            Session("claude", "a3", AgentState.Working, 61),
            Write("claude-x.json", "{"u8.ToArray(), 61),
            Write(".claude-a1.lock", [], 11),
        ];
        string[] kept =
        [
            Write("claude-y.json", "{"u8.ToArray(), 1),
            Write("claude-z.json", State("claude", "a1", AgentState.Working, 1), 1),   // names another file
            Write("notes.txt", "mine"u8.ToArray(), 600),
        ];
        Write("transcripts/projects/p1/0a1b.jsonl", [], 1);
        Write("transcripts/projects/p1/old.jsonl", [], 3);

        var scan = AgentFolder.Read(_dir.Path, Now);

        Assert.Equal(["a1", "a2", "b1", "b2"], scan.Sessions.Select(s => s.Session).Order());
        Assert.Equal(gone.Length, scan.Deleted);
        Assert.All(gone, p => Assert.False(File.Exists(p)));
        Assert.All(kept, p => Assert.True(File.Exists(p)));

        var files = ClaudeSessionFiles.CountWorking(_dir.File("transcripts"), Now);
        var summary = AgentRules.Summarize(scan.Sessions, Now, waitingOnFinish: true, new HashSet<string> { "gemini" }, files);
        Assert.Equal(new AgentCount(2, 1), summary.ByTool["claude"]);
        Assert.Equal(new AgentCount(1, 1), summary.ByTool["codex"]);
        Assert.Equal(default, summary.ByTool["gemini"]);
        Assert.Equal("3 working, 2 waiting", summary.Detail);

        var engine = new StatusEngine();
        engine.Report(SourceId.Agents, summary.Signals);
        Assert.Equal(Status.OnACall, engine.Evaluate(Now));
    }

    [Fact]
    public void A_scan_that_does_not_tidy_deletes_nothing_and_a_missing_folder_is_empty()
    {
        var ended = Session("codex", "b3", AgentState.End, 1);

        var scan = AgentFolder.Read(_dir.Path, Now, tidy: false);

        Assert.Equal((0, 0), (scan.Sessions.Count, scan.Deleted));
        Assert.True(File.Exists(ended));
        Assert.Empty(AgentFolder.Read(_dir.File("none"), Now).Sessions);
    }

    [Theory]
    [InlineData(0, false, "")]
    [InlineData(0, true, "Waiting")]
    [InlineData(1, false, "Working1")]
    [InlineData(6, false, "Working6")]
    [InlineData(9, true, "Working6,Waiting")]
    public void Signals_name_the_working_count_up_to_six_and_whether_anyone_waits(int working, bool waiting, string signals)
    {
        Assert.Equal(signals, string.Join(",", AgentRules.Signals(working, waiting)));
    }

    [Theory]
    [InlineData(AgentState.Finished, true, 1, AgentState.Waiting)]
    [InlineData(AgentState.Finished, false, 1, AgentState.Finished)]
    [InlineData(AgentState.Working, false, 59, AgentState.Working)]
    [InlineData(AgentState.Working, false, 61, AgentState.End)]
    [InlineData(AgentState.End, false, 0, AgentState.End)]
    public void A_session_counts_as_its_state_until_it_ends_or_goes_silent(
        AgentState state, bool waitingOnFinish, double silentMinutes, AgentState effective)
    {
        var session = new AgentSession("claude", "s", state, Now.AddMinutes(-silentMinutes));

        Assert.Equal(effective, AgentRules.Effective(session, Now, waitingOnFinish));
        Assert.Equal(effective == AgentState.End, AgentRules.ShouldDrop(session, Now));
    }
}
