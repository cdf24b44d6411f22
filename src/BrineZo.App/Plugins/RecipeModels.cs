using System.Collections.Generic;

namespace BrineZo.App.Plugins;

public sealed record RecipeInfo(string Name, string Title, string PluginId, bool Superseded = false);
public sealed record RecipeState(
    string Name,
    bool Installed,
    bool Running,
    string State,
    bool StartsAtSignIn,
    bool SignInSkipped);

/// <summary>
/// Record equality compares the Recipes list by reference, so identical contents in separate lists
/// compare unequal.
/// </summary>
public sealed record RecipeList(RecipeToolsStatus Status, IReadOnlyList<RecipeState> Recipes);

/// <summary>What the recipe buttons ask the recipe command line to do.</summary>
public enum RecipeAction
{
    Install,
    Stop,
    Remove,
    StartAtSignIn,
    DontStartAtSignIn,
}

/// <summary>How a run of the recipe command line went: answered, no Python with the brinezo
/// package, a package too old (exit 2), or an answer that wasn't a success.</summary>
public enum RecipeToolsStatus
{
    Ready,
    NeedsTools,
    NeedsUpdate,
    Failed,
}

public sealed record CommandResult(int ExitCode, string Output, bool TimedOut = false);

public sealed record PythonCommand(string FileName, IReadOnlyList<string> Prefix);
