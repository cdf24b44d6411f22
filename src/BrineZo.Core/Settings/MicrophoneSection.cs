namespace BrineZo.Core.Settings;

using System.Collections.Generic;

/// <summary>Microphone tuning. An excluded app is the meeting app itself, so its own input doesn't count.</summary>
public sealed record MicrophoneSection
{
    /// <summary>Whether the microphone indicator is counted at all.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>Sources that never count toward busy (typically the meeting app itself).</summary>
    public IReadOnlyList<ExcludedApp> ExcludedApps { get; init; } = [];

    /// <summary>Whether microphone use by OBS is ignored.</summary>
    public bool IgnoreObs { get; init; } = true;
}

/// <summary>One excluded audio app: its process-executable name (<c>Id</c>) and its display <c>Name</c>.</summary>
public sealed record ExcludedApp(string Id, string Name);
