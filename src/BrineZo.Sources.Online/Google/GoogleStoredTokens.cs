namespace BrineZo.Sources.Online.Google;

using System.Text.Json.Serialization;

/// <summary>
/// Persisted state: the long-lived refresh token plus which calendar to show
/// busy state for.
/// </summary>
internal sealed record GoogleStoredTokens(
    [property: JsonPropertyName("refresh")] string RefreshToken,
    [property: JsonPropertyName("calendar")] string CalendarName);
