using System.Diagnostics;
using BrineZo.App.Plugins;

namespace BrineZo.Tests.AppServices;

/// <summary>Recipe actions through the real command runner, with a shell script standing in for
/// Python.</summary>
public sealed class RecipeToolsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-recipes-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>A "python" that records its arguments and then runs <paramref name="body"/>.</summary>
    private PythonCommand Python(string name, string body)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, $"#!/bin/sh\nprintf '%s\\n' \"$@\" > \"{path}.args\"\n{body}\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return new PythonCommand(path, []);
    }

    [Fact]
    public async Task InstallReturnsWhenTheCommandExitsThoughItLeavesAProcessRunning()
    {
        // The recipe's process keeps the output pipe open; the run must not wait for it.
        var python = Python("python", "sleep 20 &\necho started");
        var tools = new RecipeTools(new ProcessCommandRunner(), () => [python], _dir);

        var watch = Stopwatch.StartNew();
        var status = await tools.RunAsync(RecipeAction.Install, "focus_timer");

        Assert.Equal(RecipeToolsStatus.Ready, status);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"took {watch.Elapsed}");
        Assert.Equal(["-E", "-c", RecipeTools.Bootstrap, "install", "focus_timer"],
            File.ReadAllLines(python.FileName + ".args"));
        Assert.Equal(python.FileName, tools.ChosenPython);
    }

    [Theory]
    [InlineData("exit 97", RecipeToolsStatus.NeedsTools)]
    [InlineData("exit 2", RecipeToolsStatus.NeedsUpdate)]
    [InlineData("exit 1", RecipeToolsStatus.Failed)]
    public async Task ExitCodesOfTheOnlyPythonGiveTheStatus(string body, RecipeToolsStatus expected)
    {
        var tools = new RecipeTools(new ProcessCommandRunner(), () => [Python("python", body)], _dir);
        Assert.Equal(expected, await tools.RunAsync(RecipeAction.Stop, "focus_timer"));
    }

    [Fact]
    public async Task APythonWithoutThePackageIsSkippedForTheNextAndTheListIsRead()
    {
        var tools = new RecipeTools(new ProcessCommandRunner(),
            () => [Python("old", "exit 97"), Python("new", """echo '{"recipes":[{"name":"focus_timer","installed":true,"running":true,"state":"running"},{"name":"evil","installed":true}]}'""")],
            _dir);

        var list = await tools.ListAsync();

        Assert.Equal(RecipeToolsStatus.Ready, list.Status);
        var recipe = Assert.Single(list.Recipes);
        Assert.Equal(new RecipeState("focus_timer", true, true, "running", false, false), recipe);
        Assert.EndsWith("new", tools.ChosenPython);
    }

    [Fact]
    public async Task ARunPastItsTimeoutIsKilledAndReportedTimedOut()
    {
        var python = Python("python", "echo partial\nsleep 20");
        var watch = Stopwatch.StartNew();
        var result = await new ProcessCommandRunner().RunAsync(python.FileName, [], _dir, TimeSpan.FromMilliseconds(300));

        Assert.True(result.TimedOut);
        Assert.Equal("partial\n", result.Output);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"took {watch.Elapsed}");
    }
}
