namespace BrineZo.Core.Settings;

/// <summary>What BrineZo takes from Microsoft.</summary>
public sealed record MicrosoftSection
{
    /// <summary>Whether to read Teams presence (Busy, DoNotDisturb, Available) from Graph.</summary>
    public bool UsePresence { get; init; } = true;
    /// <summary>Whether to read calendar events and map their categorized names into states.</summary>
    public bool UseCalendar { get; init; }
}
