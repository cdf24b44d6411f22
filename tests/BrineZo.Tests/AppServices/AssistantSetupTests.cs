using System.Text.Json.Nodes;
using BrineZo.App.Assistants;
using BrineZo.App.Plugins;

namespace BrineZo.Tests.AppServices;

/// <summary>The brinezo MCP entry in Claude Desktop's settings file, in a temp folder.</summary>
public sealed class AssistantSetupTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-assist-").FullName;
    private readonly string _config;
    private readonly string _exe;
    private bool _running;

    public AssistantSetupTests()
    {
        _config = Path.Combine(_dir, "claude_desktop_config.json");
        _exe = Path.Combine(_dir, "app", "bm-mcp.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(_exe)!);
        File.WriteAllText(_exe, "");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private AssistantSetup Setup(string? cli = null) => new(
        () => new AssistantPaths(true, [_config], null, cli != null, Path.Combine(_dir, ".claude.json"), cli),
        _exe, () => _running, new ProcessCommandRunner(), installedFolder: Path.Combine(_dir, "installed"));

    private JsonNode? Entry() => JsonNode.Parse(File.ReadAllText(_config))!["mcpServers"]?["brinezo"];

    [Fact]
    public async Task SetUpThenAlreadyThereThenRemoved()
    {
        var setup = Setup();
        File.WriteAllText(_config, """{"theme":"dark"}""");

        Assert.Equal(AssistantResult.Done, await setup.SetUpAsync(AssistantApp.ClaudeDesktop));
        Assert.Equal(_exe, (string?)Entry()!["command"]);
        Assert.Equal("dark", (string?)JsonNode.Parse(File.ReadAllText(_config))!["theme"]);
        var status = setup.Status(AssistantApp.ClaudeDesktop);
        Assert.Equal((AssistantSetupState.SetUp, true), (status.State, status.PointsHere));

        Assert.Equal(AssistantResult.AlreadyDone, await setup.SetUpAsync(AssistantApp.ClaudeDesktop));

        _running = true;
        Assert.Equal(AssistantResult.DesktopRunning, await setup.RemoveAsync(AssistantApp.ClaudeDesktop));
        _running = false;
        Assert.Equal(AssistantResult.Done, await setup.RemoveAsync(AssistantApp.ClaudeDesktop));
        Assert.Null(Entry());
        Assert.Equal(AssistantSetupState.NotSetUp, setup.Status(AssistantApp.ClaudeDesktop).State);
        Assert.Equal(AssistantResult.AlreadyDone, await setup.RemoveAsync(AssistantApp.ClaudeDesktop));
    }

    [Fact]
    public async Task AnotherServerIsReplacedOnlyWhenAskedAndPutBackOnRemoval()
    {
        var setup = Setup();
        File.WriteAllText(_config, """{"mcpServers":{"brinezo":{"command":"/opt/other/server"}}}""");

        var status = setup.Status(AssistantApp.ClaudeDesktop);
        Assert.Equal((AssistantSetupState.OtherServer, "server"), (status.State, status.OtherCommand));
        Assert.Equal(AssistantResult.OtherServer, await setup.SetUpAsync(AssistantApp.ClaudeDesktop));
        Assert.Equal(AssistantResult.Done, await setup.SetUpAsync(AssistantApp.ClaudeDesktop, replace: true));
        Assert.Equal(_exe, (string?)Entry()!["command"]);

        Assert.Equal(AssistantResult.Restored, await setup.RemoveAsync(AssistantApp.ClaudeDesktop));
        Assert.Equal("/opt/other/server", (string?)Entry()!["command"]);
        Assert.False(File.Exists(_config + AssistantSetup.ReplacedSuffix));
    }

    [Fact]
    public async Task ClaudeCodesCommandIsNotRunOnAnotherServersEntry()
    {
        var code = Path.Combine(_dir, ".claude.json");
        var cli = Path.Combine(_dir, "claude");
        // Like claude mcp remove: the entry goes, whoever owns it.
        File.WriteAllText(cli, $"#!/bin/sh\necho '{{}}' > '{code}'\n");
        File.SetUnixFileMode(cli, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var other = """{"mcpServers":{"brinezo":{"command":"/opt/other/server"}}}""";
        File.WriteAllText(code, other);

        Assert.Equal(AssistantResult.AlreadyDone, await Setup(cli).RemoveAsync(AssistantApp.ClaudeCode));
        Assert.Equal(other, File.ReadAllText(code));
    }

    [Fact]
    public async Task AFileThatIsNotJsonIsLeftAloneAsUnreadable()
    {
        File.WriteAllText(_config, "{ not json");
        Assert.Equal(AssistantResult.Unreadable, await Setup().SetUpAsync(AssistantApp.ClaudeDesktop));
        Assert.Equal("{ not json", File.ReadAllText(_config));
    }
}
