namespace BrineZo.Core.Settings;

using System.Collections.Generic;

/// <summary>Calendar interpretation rules: case-insensitive substrings (user-editable, bundled defaults).</summary>
public sealed record CalendarSection
{
    /// <summary>Whether tentative events count as Busy.</summary>
    public bool IncludeTentative { get; init; }

    /// <summary>Whether all-day events count as Busy.</summary>
    public bool IncludeAllDay { get; init; }

    /// <summary>
    /// The bundled default is the single keyword "Focus"; setting this list replaces that default
    /// rather than adding to it.
    /// </summary>
    public IReadOnlyList<string> FocusKeywords { get; init; } = ["Focus"];
}
