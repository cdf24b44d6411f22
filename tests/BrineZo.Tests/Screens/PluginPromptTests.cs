using Avalonia.Headless.XUnit;
using BrineZo.App.Plugins;
using BrineZo.App.Views;
using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.Tests.Screens;

public sealed class PluginPromptTests
{
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task A_program_is_allowed_only_once_the_prompt_is_armed_and_closing_it_denies(bool allow)
    {
        var model = new PluginPromptViewModel(new PluginPrompt("com.example.timer", "Desk timer", "/usr/bin/python3.12.exe",
            "not signed", null, UnexpectedProgram: false, CategoryOff: true, null,
            [new PluginSignalEntry("deep", "Deep work", Status.Focus), new PluginSignalEntry("alarm", "Alarm", Status.Camera)], ["taps", "signals"]));
        Assert.Equal(("Your own program", null), (model.Category, model.CategoryNote));
        Assert.NotNull(model.ScriptHostNote);
        Assert.StartsWith("Your own programs is switched off", model.CategoryOffNote);
        Assert.Equal(["Deep work  →  2 · Focus", "Alarm  →  Flash"], model.Signals);
        Assert.StartsWith("Set levels", model.Wants[0]);

        var window = PluginPromptWindow.Create(model);
        window.Show();
        model.AllowCommand.Execute(null);
        Assert.False(model.Answer.IsCompleted);
        if (allow)
        {
            await FlyoutTests.Until(() => model.AllowCommand.CanExecute(null));
            model.AllowCommand.Execute(null);
        }
        else window.Close();
        Assert.Equal(allow, await model.Answer);
    }
}
