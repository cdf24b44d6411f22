using System.Text.Json.Nodes;
using BrineZo.Core.Agents;

namespace BrineZo.Tests.Core;

/// <summary>Editing another program's JSON settings, and the agent hooks written through it.</summary>
public sealed class ConfigFileEditorTests : IDisposable
{
    private const string Helper = "/opt/brinezo/bm-agent.exe";
    private readonly TempFolder _dir = new();
    private readonly ConfigFileEditor _editor = new(4096);

    public void Dispose() => _dir.Dispose();

    private static bool SetTheme(JsonObject root)
    {
        if ((string?)root["theme"] == "dark")
            return false;
        root["theme"] = "dark";
        return true;
    }

    [Fact]
    public void An_edit_changes_the_file_keeps_a_backup_and_an_edit_with_nothing_to_do_leaves_it()
    {
        var path = _dir.File("settings.json");
        const string before = "// mine\n{ \"model\": \"opus\", }";
        File.WriteAllText(path, before);

        Assert.Equal(EditResult.Changed, _editor.Edit(path, SetTheme, createIfMissing: false));
        Assert.Equal(("opus", "dark"), ((string?)ConfigFileEditor.Read(path)!["model"], (string?)ConfigFileEditor.Read(path)!["theme"]));
        Assert.Equal(before, File.ReadAllText(path + ".brinezo-backup"));

        var written = File.ReadAllBytes(path);
        Assert.Equal(EditResult.Unchanged, _editor.Edit(path, SetTheme, createIfMissing: false));
        Assert.Equal(written, File.ReadAllBytes(path));
        Assert.Equal(["settings.json", "settings.json.brinezo-backup"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName).Order());
    }

    [Theory]
    [InlineData(true, EditResult.Changed)]
    [InlineData(false, EditResult.Missing)]
    public void A_missing_file_is_created_only_when_asked(bool create, EditResult result)
    {
        var path = _dir.File("new.json");

        Assert.Equal(result, _editor.Edit(path, SetTheme, create));
        Assert.Equal(create, File.Exists(path));
        Assert.False(File.Exists(path + ".brinezo-backup"));
        if (create)
            Assert.Equal(EditResult.Missing, _editor.Edit(_dir.File("no-tool/settings.json"), SetTheme, createIfMissing: true));
    }

    [Theory]
    [InlineData("{ \"model\": \"a very long model name\" }", 16, EditResult.TooLarge, ConfigReadState.TooLarge)]
    [InlineData("{ \"model\": ", 4096, EditResult.Unparseable, ConfigReadState.Unparseable)]
    [InlineData("[ 1, 2 ]", 4096, EditResult.Unparseable, ConfigReadState.Unparseable)]
    [InlineData("{ \"theme\": 7 }", 4096, EditResult.Unparseable, ConfigReadState.Ok)]
    [InlineData("\uFEFF  ", 4096, EditResult.Changed, ConfigReadState.Ok)]
    [InlineData("\uFEFF{ \"model\": \"opus\" }", 4096, EditResult.Changed, ConfigReadState.Ok)]
    public void A_file_that_cannot_be_edited_safely_is_left_as_it_is(string text, int limit, EditResult result, ConfigReadState read)
    {
        var path = _dir.File("settings.json");
        File.WriteAllText(path, text);
        bool Edit(JsonObject root) => root["theme"] is JsonValue v && v.GetValueKind() != System.Text.Json.JsonValueKind.String
            ? throw new InvalidDataException("theme isn't text")
            : SetTheme(root);

        Assert.Equal(result, new ConfigFileEditor(limit).Edit(path, Edit, createIfMissing: true));
        if (result != EditResult.Changed)
            Assert.Equal(text, File.ReadAllText(path));
        var inspected = ConfigFileEditor.Inspect(path, limit);
        Assert.Equal((read, read == ConfigReadState.Ok), (inspected.State, inspected.Root is not null));
    }

    [Fact]
    public void A_linked_file_is_not_followed()
    {
        var target = _dir.File("real.json");
        File.WriteAllText(target, "{}");
        var link = _dir.File("settings.json");
        File.CreateSymbolicLink(link, target);

        Assert.Equal(EditResult.Linked, _editor.Edit(link, SetTheme, createIfMissing: true));
        Assert.Equal("{}", File.ReadAllText(target));
        Assert.Equal(new ConfigRead(ConfigReadState.Linked, null), ConfigFileEditor.Inspect(link, 4096));
    }

    [Fact]
    public void A_change_made_meanwhile_reruns_the_edit_on_it_and_one_that_keeps_coming_is_a_conflict()
    {
        var path = _dir.File("settings.json");
        File.WriteAllText(path, "{}");
        var writes = 0;
        _editor.BeforeReplace = p => { if (writes++ == 0) File.WriteAllText(p, "{ \"model\": \"sonnet\" }"); };

        Assert.Equal(EditResult.Changed, _editor.Edit(path, SetTheme, createIfMissing: false));
        Assert.Equal(("sonnet", "dark"), ((string?)ConfigFileEditor.Read(path)!["model"], (string?)ConfigFileEditor.Read(path)!["theme"]));

        File.WriteAllText(path, "{}");
        _editor.BeforeReplace = p => File.WriteAllText(p, $"{{ \"n\": {writes++} }}");
        Assert.Equal(EditResult.Conflict, _editor.Edit(path, SetTheme, createIfMissing: false));
        Assert.Null(ConfigFileEditor.Read(path)!["theme"]);
        Assert.Empty(Directory.GetFiles(_dir.Path, "*.tmp"));
    }

    [Fact]
    public void Hooks_connect_read_connected_and_disconnect_leaving_the_users_own_hooks()
    {
        var paths = new AgentPaths(_dir.File("claude"), _dir.File("codex"), _dir.File("agents"));
        Directory.CreateDirectory(paths.ClaudeFolder);
        var file = paths.SettingsFile("claude");
        File.WriteAllText(file, """{ "hooks": { "Stop": [ { "hooks": [ { "type": "command", "command": "say done" } ] } ] } }""");
        var hooks = new AgentHooks(paths, _editor);

        Assert.Equal(HookStatus.NotInstalled, hooks.Status("codex", Helper));
        Assert.Equal(HookStatus.NotConnected, hooks.Status("claude", Helper));
        Assert.Equal(new ConnectResult(EditResult.Changed), hooks.Connect("claude", Helper));
        Assert.Equal(HookStatus.Connected, hooks.Status("claude", Helper));
        Assert.True(hooks.Connect("claude", Helper) is { Ok: true, Edit: EditResult.Unchanged });
        Assert.Equal(HookStatus.Stale, hooks.Status("claude", "/elsewhere/bm-agent.exe"));
        Assert.True(File.Exists(file + ".brinezo-backup"));

        var off = hooks.Disconnect("claude");

        Assert.True(off is { Ok: true, Edit: EditResult.Changed, MovedOthers: false });
        Assert.False(File.Exists(file + ".brinezo-backup"));
        Assert.Equal(HookStatus.NotConnected, hooks.Status("claude", Helper));
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{ "hooks": { "Stop": [ { "hooks": [ { "type": "command", "command": "say done" } ] } ] } }"""),
            ConfigFileEditor.Read(file)));
        Assert.True(hooks.Disconnect("codex") is { Ok: true, Edit: EditResult.Missing });
    }

    [Theory]
    [InlineData("codex", "/opt/it's/bm-agent.exe", HookProblem.UnsafePath)]
    [InlineData("claude", "/opt/\"x\"/bm-agent.exe", HookProblem.UnsafePath)]
    [InlineData("claude", "/opt/it's/bm-agent.exe", HookProblem.None)]
    [InlineData("codex", Helper, HookProblem.None)]
    public void A_helper_path_the_hook_command_cannot_carry_is_refused_and_nothing_written(string tool, string helper, HookProblem problem)
    {
        var paths = new AgentPaths(_dir.Path, _dir.Path, _dir.Path);

        var result = new AgentHooks(paths, _editor).Connect(tool, helper);

        Assert.Equal((problem, problem == HookProblem.None), (result.Problem, result.Ok));
        Assert.Equal(problem == HookProblem.None, File.Exists(paths.SettingsFile(tool)));
        Assert.Equal(problem == HookProblem.None ? HookStatus.Connected : HookStatus.NotConnected, new AgentHooks(paths).Status(tool, helper));
    }

    [Fact]
    public void Repair_moves_a_connection_to_this_helper_and_never_makes_one()
    {
        var paths = new AgentPaths(_dir.Path, _dir.Path, _dir.Path);
        var hooks = new AgentHooks(paths, _editor);
        Assert.Equal(RepairResult.Gone, hooks.Repair("claude", Helper, installedCopy: false));
        hooks.Connect("claude", "/old/bm-agent.exe");

        Assert.Equal(RepairResult.NothingToDo, hooks.Repair("claude", Helper, installedCopy: false, exists: _ => true));
        Assert.Equal(RepairResult.Repaired, hooks.Repair("claude", Helper, installedCopy: false, exists: _ => false));
        Assert.Equal([Helper], HookConfig.HelperPaths(ConfigFileEditor.Read(paths.SettingsFile("claude"))!));
        Assert.Equal(RepairResult.NothingToDo, hooks.Repair("claude", Helper, installedCopy: true));
    }
}
