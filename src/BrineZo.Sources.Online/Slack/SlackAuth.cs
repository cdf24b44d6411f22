namespace BrineZo.Sources.Online.Slack;

/// <summary>Result of <c>oauth.v2.access</c> for our user token.</summary>
/// <param name="AccessToken"><c>xoxp-</c> token.</param>
/// <param name="RefreshToken">Refresh token, if any.</param>
/// <param name="ExpiresAt">Absolute expiry, if known.</param>
/// <param name="Team">Workspace display name, for the source pill.</param>
/// <param name="UserId">Our Slack user id.</param>
public sealed record SlackTokens(
    [property: System.Text.Json.Serialization.JsonPropertyName("access")] string? AccessToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("refresh")] string? RefreshToken,
    [property: System.Text.Json.Serialization.JsonPropertyName("expires")] DateTimeOffset? ExpiresAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("team")] string? Team,
    [property: System.Text.Json.Serialization.JsonPropertyName("user")] string? UserId);

/// <summary>Snapshot of the two Slack signals we compose into a presence state.</summary>
public sealed record SlackStatus(bool InHuddle, bool DoNotDisturb);
