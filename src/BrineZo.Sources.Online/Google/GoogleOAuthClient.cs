using System.Text.Json;
using BrineZo.Sources.Online.Auth;

namespace BrineZo.Sources.Online.Google;

/// <summary>
/// Google's OAuth endpoints for an installed app: the browser sign-in with PKCE, the code exchange,
/// the refresh of the access token and the revocation on sign-out.
/// </summary>
public sealed class GoogleOAuthClient(HttpClient http, GoogleOptions options)
{
    /// <summary>The one thing BrineZo asks Google for.</summary>
    public const string Scope = "https://www.googleapis.com/auth/calendar.events.readonly";

    /// <summary>A token reply is a few hundred bytes.</summary>
    private const int MaxBytes = 64 * 1024;

    private readonly Uri _auth = options.AuthBase ?? new Uri("https://accounts.google.com/");
    private readonly Uri _token = options.TokenBase ?? new Uri("https://oauth2.googleapis.com/");

    public bool Configured => !string.IsNullOrWhiteSpace(options.ClientId);

    /// <summary>
    /// Offline access with a forced consent screen, so every sign-in hands back a refresh token.
    /// </summary>
    public Uri AuthorizeUri(Uri redirect, string state, Pkce pkce) =>
        new(new Uri(_auth, "o/oauth2/v2/auth"),
            $"?client_id={Uri.EscapeDataString(options.ClientId)}" +
            $"&redirect_uri={Uri.EscapeDataString(redirect.AbsoluteUri)}" +
            $"&response_type=code&scope={Uri.EscapeDataString(Scope)}" +
            $"&state={Uri.EscapeDataString(state)}" +
            $"&code_challenge={pkce.Challenge}&code_challenge_method=S256" +
            "&access_type=offline&prompt=consent");

    public Task<GoogleGrant> ExchangeAsync(string code, Uri redirect, Pkce pkce, DateTimeOffset now, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["code_verifier"] = pkce.Verifier,
        }, null, now, ct);

    /// <summary>Google usually leaves the refresh token out of a refresh reply; the given one then stays.</summary>
    public Task<GoogleGrant> RefreshAsync(string refreshToken, DateTimeOffset now, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = refreshToken,
        }, refreshToken, now, ct);

    /// <summary>
    /// Best effort: sign-out has already forgotten the token locally, so an unreachable Google or a
    /// refusal changes nothing for the person.
    /// </summary>
    public async Task RevokeAsync(string refreshToken, CancellationToken ct)
    {
        try
        {
            using var response = await http.PostAsync(new Uri(_token, "revoke"),
                new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = refreshToken }), ct);
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException)
        {
        }
    }

    private async Task<GoogleGrant> TokenAsync(Dictionary<string, string> form, string? refreshToken,
        DateTimeOffset now, CancellationToken ct)
    {
        form["client_id"] = options.ClientId;
        if (options.ClientSecret is { } secret)
        {
            form["client_secret"] = secret;
        }

        using var response = await http.PostAsync(new Uri(_token, "token"), new FormUrlEncodedContent(form), ct);
        using var doc = await GoogleHttp.ReadJsonAsync(response, MaxBytes, GoogleHttp.ReadTimeout, ct, tokenEndpoint: true);
        var root = doc.RootElement;
        var access = GoogleHttp.Text(root, "access_token") ?? throw new GoogleException(GoogleProblem.Error, "no_access_token");
        var refresh = GoogleHttp.Text(root, "refresh_token") ?? refreshToken
            ?? throw new GoogleException(GoogleProblem.Error, "no_refresh_token");
        // An absent or odd lifetime counts as Google's usual hour.
        var seconds = root.TryGetProperty("expires_in", out var e) && e.ValueKind == JsonValueKind.Number
            && e.TryGetInt32(out var s) && s > 0 ? s : 3600;
        return new GoogleGrant(access, now.AddSeconds(seconds), refresh, GoogleHttp.Text(root, "scope") ?? "");
    }
}
