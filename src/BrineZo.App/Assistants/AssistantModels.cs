namespace BrineZo.App.Assistants;

/// <summary>The assistants whose MCP settings BrineZo looks after.</summary>
public enum AssistantApp
{
    ClaudeDesktop,
    ClaudeCode,
}

/// <summary>What one assistant's settings file says about the brinezo entry.</summary>
public enum AssistantSetupState
{
    NotInstalled,
    NotSetUp,
    SetUp,
    /// <summary>The entry is ours but the program it names is gone.</summary>
    ExeMissing,
    /// <summary>An entry named brinezo runs some other program.</summary>
    OtherServer,
    Unreadable,
}

/// <summary>What a set-up or removal did.</summary>
public enum AssistantResult
{
    Done,
    AlreadyDone,
    /// <summary>Removed, and the entry set aside by a replace was put back.</summary>
    Restored,
    NotInstalled,
    DesktopRunning,
    OtherServer,
    Unreadable,
    Conflict,
    Failed,
}

/// <summary>One assistant's state as the settings page shows it.</summary>
/// <param name="OtherCommand">The file name of the other server's program, for an OtherServer entry.</param>
/// <param name="PointsHere">A SetUp entry names this copy's bm-mcp, not another copy's.</param>
/// <param name="TooLarge">The settings file is past the size that is parsed.</param>
public sealed record AssistantStatus(
    AssistantApp App,
    AssistantSetupState State,
    bool DesktopRunning,
    string? OtherCommand = null,
    bool PointsHere = false,
    bool TooLarge = false)
{
    /// <summary>The file can't be read, but Claude Code's own command can still add the entry.</summary>
    public bool CliCanSetUp { get; init; }
}
