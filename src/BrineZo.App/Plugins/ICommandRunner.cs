namespace BrineZo.App.Plugins;

/// <summary>Runs outside commands (Python for the recipes, Claude Code's <c>claude</c>); a test hands
/// in its own.</summary>
public interface ICommandRunner
{
    /// <summary>Runs a program to its exit and returns its exit code and standard output. A run past
    /// <paramref name="timeout"/> is killed (with its children when <paramref name="killTree"/>) and
    /// comes back TimedOut.</summary>
    Task<CommandResult> RunAsync(string fileName, IReadOnlyList<string> args, string? workingDirectory,
        TimeSpan timeout, bool killTree = true, CancellationToken ct = default);

    /// <summary>Starts a program and leaves it running.</summary>
    void Launch(string fileName, IReadOnlyList<string> args);
}
