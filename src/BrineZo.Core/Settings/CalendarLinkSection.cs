namespace BrineZo.Core.Settings;

/// <summary>Settings for reading a linked calendar feed.</summary>
public sealed record CalendarLinkSection
{
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Minutes between polls of the linked feed; the default is one.
    /// </summary>
    public int PollMinutes { get; init; } = 1;
}
