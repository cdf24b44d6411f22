using System.Text.Json.Nodes;
using BrineZo.Core.Agents;
using BrineZo.Core.Assistants;

namespace BrineZo.Tests.Core;

/// <summary>BrineZo's entry in an MCP client's config, edited through ConfigFileEditor as setup does.</summary>
public sealed class McpEntriesTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly ConfigFileEditor _editor = new(4096);

    public void Dispose() => _dir.Dispose();

    private string[] Ours => [_dir.File("app")];

    private string Exe => Path.Combine(Ours[0], McpEntries.ExeName);

    private JsonObject Config(string path) => ConfigFileEditor.Read(path)!;

    [Fact]
    public void Install_writes_our_entry_once_finds_it_as_ours_and_remove_takes_it_out()
    {
        var path = _dir.File("claude_desktop_config.json");
        File.WriteAllText(path, """{ "mcpServers": { "files": { "command": "npx" } } }""");

        Assert.Equal(EditResult.Changed, _editor.Edit(path, r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeDesktop, false, Ours), true));
        Assert.Equal((McpEntryKind.Ours, Exe), McpEntries.Find(Config(path), Ours));
        Assert.Equal(EditResult.Unchanged, _editor.Edit(path, r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeDesktop, false, Ours), true));

        Assert.Equal(EditResult.Unchanged, _editor.Edit(path, r => McpEntries.RemoveOurs(r, Ours, onlyAt: "/elsewhere/bm-mcp.exe"), false));
        Assert.Equal(EditResult.Changed, _editor.Edit(path, r => McpEntries.RemoveOurs(r, Ours), false));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{ "mcpServers": { "files": { "command": "npx" } } }"""), Config(path)));
    }

    [Fact]
    public void Someone_elses_entry_is_replaced_only_when_asked_and_comes_back_on_remove()
    {
        var path = _dir.File(".claude.json");
        File.WriteAllText(path, """{ "mcpServers": { "brinezo": { "command": "/usr/bin/other", "args": ["x"] } } }""");
        JsonNode? displaced = null;

        Assert.Equal(EditResult.Unchanged, _editor.Edit(path, r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeCode, false, Ours), true));
        Assert.Equal(McpEntryKind.Other, McpEntries.Find(Config(path), Ours).Kind);
        Assert.Equal(EditResult.Changed, _editor.Edit(path,
            r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeCode, true, Ours, e => displaced = e), true));

        Assert.True(JsonNode.DeepEquals(McpEntries.NewEntry(Exe, McpEntryStyle.ClaudeCode), Config(path)["mcpServers"]!["brinezo"]));
        Assert.Equal(EditResult.Changed, _editor.Edit(path, r => McpEntries.RemoveOurs(r, Ours, restore: displaced), false));
        Assert.Equal("/usr/bin/other", McpEntries.Find(Config(path), Ours).Command);
    }

    [Fact]
    public void A_stale_entry_of_ours_gets_the_new_command_and_keeps_its_other_fields()
    {
        var path = _dir.File(".claude.json");
        var old = Path.Combine(_dir.File("old"), McpEntries.ExeName);
        File.WriteAllText(path, $$"""{ "mcpServers": { "brinezo": { "command": "{{old}}", "env": { "A": "1" } } } }""");
        string[] folders = [.. Ours, _dir.File("old")];

        Assert.Equal(EditResult.Changed, _editor.Edit(path, r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeCode, false, folders), true));

        var entry = Config(path)["mcpServers"]!["brinezo"]!;
        Assert.Equal((Exe, "1"), ((string?)entry["command"], (string?)entry["env"]!["A"]));
    }

    [Theory]
    [InlineData("""{ "mcpServers": [] }""")]
    [InlineData("""{ "mcpServers": null }""")]
    public void A_servers_section_that_is_not_an_object_is_not_edited(string text)
    {
        var path = _dir.File("config.json");
        File.WriteAllText(path, text);

        Assert.Equal(EditResult.Unparseable, _editor.Edit(path, r => McpEntries.Install(r, Exe, McpEntryStyle.ClaudeDesktop, true, Ours), true));
        Assert.Equal(text, File.ReadAllText(path));
    }

    [Theory]
    [InlineData("app/bm-mcp.exe", true, true)]
    [InlineData("elsewhere/../app/bm-mcp.exe", true, true)]
    [InlineData("APP/BM-MCP.EXE", true, true)]
    [InlineData("app/other.exe", true, false)]
    [InlineData("app/sub/bm-mcp.exe", true, false)]
    [InlineData("bm-mcp.exe", false, false)]
    [InlineData("//server/share/app/bm-mcp.exe", false, false)]
    public void Only_a_full_local_path_to_our_program_in_our_folder_is_ours(string command, bool inTemp, bool ours)
    {
        Assert.Equal(ours, McpEntries.IsOurCommand(inTemp ? _dir.File(command) : command, [.. Ours, "//server/share/app"]));
    }
}
