using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.App.Plugins;

/// <summary>Where a registration stands; a poll reports it.</summary>
public enum RegistrationState
{
    Pending,
    Approved,
    Denied,
    Expired,
    Withdrawn,
}

/// <summary>Asks the user whether a program may connect; true means Allow.</summary>
public interface IPluginApprover
{
    /// <summary>Ends with false on Deny and when <paramref name="ct"/> is cancelled (the request was
    /// withdrawn, expired or refused).</summary>
    Task<bool> AskAsync(PluginPrompt prompt, CancellationToken ct);
}

/// <summary>What the approval prompt shows about one registration.</summary>
/// <param name="ProgramPath">The program that asked, or null when the platform didn't say.</param>
/// <param name="Publisher">Who signed that program, "not signed", or null with no program.</param>
/// <param name="Replaces">The name of the allowed connection this one would replace, if any.</param>
/// <param name="UnexpectedProgram">The id is first-party but the program isn't where a release puts it.</param>
/// <param name="CategoryOff">The switch for the id's category is off.</param>
public sealed record PluginPrompt(
    string Id,
    string Name,
    string? ProgramPath,
    string? Publisher,
    string? Replaces,
    bool UnexpectedProgram,
    bool CategoryOff,
    LevelLabels? Labels,
    IReadOnlyList<PluginSignalEntry> Signals,
    IReadOnlyList<string> Wants);
