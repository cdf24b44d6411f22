using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using BrineZo.Core.Plugins;

namespace BrineZo.App.Plugins;

/// <summary>
/// Decides whether a plugin's recorded program is the one a release shipped, rather than path text
/// that happens to look right.
/// </summary>
/// <remarks>
/// One definition keeps the page's wording and the repair's action from disagreeing.<br/>
/// The judgement itself is <see cref="PluginCategories.Of"/>'s category, never the id alone.
/// </remarks>
public sealed partial class FirstPartyPrograms
{
    /// <summary>The MCP server's program. One that sits beside the running app, or in the installed
    /// folder, is first-party.</summary>
    public const string McpExe = "bm-mcp.exe";

    private readonly Func<IReadOnlyList<string>> _pythonFolders;
    private readonly string _appFolder;
    private readonly string? _installedFolder;

    /// <param name="appFolder">The running APPLICATION's folder — the development layout, where
    /// every first-party program runs from its project's output.</param>
    /// <param name="installedFolder">The folder the app is installed in; null when there is none.</param>
    public FirstPartyPrograms(Func<IReadOnlyList<string>> pythonFolders,
                              string appFolder, string? installedFolder = null)
    {
        _pythonFolders = pythonFolders;
        _appFolder = appFolder;
        _installedFolder = installedFolder;
    }

    /// <summary>Where an installed copy of the app runs from.</summary>
    public static string InstalledFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineZo", "current");

    /// <summary>The judgement for THIS PC: the folders of the Python interpreters it can run directly,
    /// the running app's folder and the installed folder.</summary>
    [SupportedOSPlatform("windows")]
    public static FirstPartyPrograms ForThisPc() =>
        new(() => PythonLocator.Candidates()
                .Where(c => c.Prefix.Count == 0)
                .Select(c => Path.GetDirectoryName(c.FileName)!)
                .ToList(),
            AppContext.BaseDirectory, InstalledFolder);

    /// <summary>
    /// Null for a plugin of a category that records no program. Otherwise true when the recorded
    /// program sits where a release puts it: a Python interpreter in one of the known Python folders,
    /// or — outside the Python category — the MCP program beside the running app or in the installed
    /// folder. <see langword="false"/> means the registration is real and its PROGRAM is not ours.
    /// </summary>
    public bool? IsExpected(string pluginId, string programPath)
    {
        var category = PluginCategories.Of(pluginId);
        if (category == PluginCategory.Programs)
        {
            return null;
        }
        // A relative path cannot be compared with a folder, so it is treated as not ours rather
        // than as unknown.
        if (programPath is null || !Path.IsPathFullyQualified(programPath))
        {
            return false;
        }

        var file = Path.GetFileName(programPath);
        var folder = Path.GetDirectoryName(programPath);

        // The folder list is a function, so interpreters are looked up again on every check rather
        // than once at construction.
        var pythonRegistration = PythonName().IsMatch(file)
                                 && _pythonFolders().Any(f => SameFolder(f, folder));

        bool expected;
        if (category == PluginCategory.Recipes)
        {
            expected = pythonRegistration;
        }
        else
        {
            // Outside the Python category, either form is accepted: a known Python interpreter, or
            // bm-mcp.exe beside the app or in the installed folder.
            var mcpResolvable = string.Equals(file, McpExe, StringComparison.OrdinalIgnoreCase)
                                && (SameFolder(_appFolder, folder) || SameFolder(_installedFolder, folder));
            expected = pythonRegistration || mcpResolvable;
        }
        return expected;
    }

    private static bool SameFolder(string? a, string? b)
    {
        // Null or empty on either side never matches, so a missing installed folder cannot equal a
        // program that has no folder.
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
        {
            return false;
        }
        try
        {
            // Both paths are normalised and their trailing separators trimmed, so "C:\a\" and
            // "c:\A" compare equal.
            return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                                 Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unreadable path matches nothing.
            return false;
        }
    }

    /// <summary>
    /// Accepts python.exe, pythonw.exe, python3.exe and python3.12.exe; the minor version takes one
    /// or two digits.
    /// </summary>
    [GeneratedRegex(@"^pythonw?(3(\.\d{1,2})?)?\.exe$", RegexOptions.IgnoreCase)]
    private static partial Regex PythonName();
}
