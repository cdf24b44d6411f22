/*
 * Holds a Google OAuth grant: token, expiry, refresh token and scopes.
 */
namespace BrineZo.Sources.Online.Google;

public sealed record GoogleGrant(string AccessToken, DateTimeOffset ExpiresAt, string RefreshToken, string Scope)
{
    /// <summary>
    /// Splits scopes on spaces, ignoring extra spaces; the match is exact and case-sensitive.
    /// </summary>
    public bool HasCalendarScope => Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(GoogleOAuthClient.Scope);
}
