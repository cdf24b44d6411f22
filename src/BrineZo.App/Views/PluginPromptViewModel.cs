using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BrineZo.App.Plugins;
using BrineZo.Core;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views;

/// <summary>What the tray shows when a plugin asks to connect: who is asking (by name and by the program that
/// asked), what its id's category means, the level each of its signals suggests, and what it wants to do.
/// <see cref="Answer"/> ends with true on Allow, false on Deny, on closing the window or on expiry.</summary>
public sealed partial class PluginPromptViewModel : ObservableObject
{
    public PluginPromptViewModel(PluginPrompt prompt)
    {
        Name = prompt.Name;
        Id = prompt.Id;
        // Only the path is escaped before display; the plugin's name, id, publisher and replaced
        // connection are shown as given.
        Program = prompt.ProgramPath is { } path
            ? "Asked by " + PluginRules.EscapeText(path)
            : "BrineZo couldn't tell which program asked.";
        // Matches on the file name alone, so a script host anywhere on disk gets the note; with no
        // path there is no note.
        ScriptHostNote = prompt.ProgramPath is { } host && IsScriptHost(System.IO.Path.GetFileName(host))
            ? "This program runs scripts; the request may come from any script it runs." : null;
        // With no known program, no publisher line is shown at all, even for a signed publisher; a
        // "not signed" publisher reads the same as a missing one.
        Publisher = prompt.ProgramPath is null ? null
            : prompt.Publisher is null or "not signed" ? "Not signed: Windows can't say who made this program."
            : "Signed by " + prompt.Publisher;
        Warning = prompt.Replaces is { } replaces ? "A program is asking to replace an allowed connection: " + replaces : null;

        var category = PluginCategories.Of(prompt.Id);
        Category = PluginCategories.PromptLabel(prompt.Id);
        // Program ids get no note; every other category warns that the id alone put it there.
        CategoryNote = category == PluginCategory.Programs ? null
            : "Listed under " + PluginCategories.Title(category) + " because of its id, which any program can use: check the program and publisher above.";
        // Only Assistant and Recipes have an expected program to differ from, so other categories
        // give no warning even when flagged.
        ProgramWarning = !prompt.UnexpectedProgram ? null : category switch
        {
            PluginCategory.Assistants => "BrineZo's assistant tools run as bm-mcp.exe from BrineZo's folder or in Python, but another program is asking. Allow it only if you know why.",
            PluginCategory.Recipes => "BrineZo's recipes run in the Python installed on this PC, but another program is asking. Allow it only if you know why.",
            _ => null,
        };
        CategoryOffNote = prompt.CategoryOff
            ? PluginCategories.Title(category) + " is switched off in Settings › Sources: if you allow it, it can't set levels until you turn that on."
            : null;

        var labels = prompt.Labels ?? LevelLabels.Default;
        // An empty signal list still yields one line, so the signals section is never blank.
        Signals = prompt.Signals.Count == 0
            ? new[] { "No signals of its own (it can still set a level directly)." }
            : prompt.Signals.Select(s => s.Label + "  →  " + SuggestText(s.Suggest, labels)).ToList();

        // Lines follow this fixed order whatever order the plugin listed them in; a want not named
        // here is not shown.
        var wants = new List<string>();
        if (prompt.Wants.Contains("signals"))
            wants.Add("Set levels on your meter (you can change or ignore them on the Levels page)");
        if (prompt.Wants.Contains("status"))
            wants.Add("See the current level and what kind of source set it");
        if (prompt.Wants.Contains("taps"))
            wants.Add("Know when you tap the meter");
        if (prompt.Wants.Contains("effects"))
            wants.Add("Show short light effects (up to 3 seconds)");
        Wants = wants;
    }

    public string Title => "A program on this PC is asking to connect";
    public string Name { get; }
    public string Id { get; }
    public string Program { get; }
    public string Category { get; }
    public string? CategoryNote { get; }
    public string? CategoryOffNote { get; }
    public string? ProgramWarning { get; }
    /// <summary>Runtimes and shells that run scripts: a request from one of them may come from any script it runs.</summary>
    public static IReadOnlySet<string> ScriptHosts { get; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
    {
        "powershell.exe", "pwsh.exe",
        "python.exe", "pythonw.exe", "python3.exe", "pythonw3.exe", "py.exe", "pyw.exe",
        "node.exe", "bun.exe", "deno.exe", "dotnet.exe", "java.exe", "javaw.exe", "ruby.exe", "rubyw.exe", "perl.exe", "php.exe",
        "cmd.exe", "wscript.exe", "cscript.exe", "bash.exe",
    };
    /// <summary>
    /// Catches versioned Python names not listed above, e.g. "python3.12.exe" or "pythonw3.11.exe";
    /// "python312.exe" does not match.
    /// </summary>
    public static bool IsScriptHost(string fileName) =>
        ScriptHosts.Contains(fileName) || Regex.IsMatch(fileName, @"^pythonw?3(\.\d+)?\.exe$", RegexOptions.IgnoreCase);
    public string? ScriptHostNote { get; }
    /// <summary>Who signed the asking program, or null when its path is unknown.</summary>
    public string? Publisher { get; }
    public string? Warning { get; }
    public IReadOnlyList<string> Signals { get; }
    public IReadOnlyList<string> Wants { get; }
    public string Footnote => "Only allow programs you installed and trust. Not answered in 2 minutes = Deny. Revoke any time in Settings › Sources.";

    /// <summary>How long after the window opens the Allow button is armed.</summary>
    public static TimeSpan AllowDelay { get; } = TimeSpan.FromSeconds(1);

    /// <summary>"3 · Low load" for a level, the label alone for the flash, "no level until you pick one" for
    /// null; with the user's labels, so a renamed level reads the same everywhere.</summary>
    public static string SuggestText(Status? level, LevelLabels? labels = null) => level switch
    {
        null => "no level until you pick one",
        Status.Camera => (labels ?? LevelLabels.Default).Name(Status.Camera),
        { } value => $"{(int)value} · {(labels ?? LevelLabels.Default).Name(value)}",
    };

    /// <summary>
    /// Changing this re-queries AllowCommand, so the button enables the moment ArmAllow runs.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AllowCommand))]
    private bool _allowReady;

    /// <summary>Arms the Allow button (the window runs this a moment after it opens).</summary>
    public void ArmAllow()
    {
        AllowReady = true;
    }

    /// <summary>
    /// Continuations run asynchronously so a command handler that completes the answer doesn't run
    /// the approver's close-and-return inline inside the click.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Completes with the user's decision: true on Allow, false on Deny, on closing the window or on
    /// expiry; only the first decision counts.</summary>
    public Task<bool> Answer => _answer.Task;

    [RelayCommand(CanExecute = nameof(AllowReady))]
    private void Allow()
    {
        // Checked again because a command can be invoked without going through CanExecute.
        if (AllowReady) _answer.TrySetResult(true);
    }

    [RelayCommand]
    private void Deny() => _answer.TrySetResult(false);

    /// <summary>No answer in time, or the window closed: same as Deny.</summary>
    public void Expire() => _answer.TrySetResult(false);
}
