/*
 * Talks to Slack's web API for one user. It builds the authorize address for a PKCE sign-in,
 * trades the returned code or a refresh token for tokens at oauth.v2.access, and reads huddle and
 * Do Not Disturb state with the access token. Every response goes through ReadAsync. ReadAsync
 * turns rate limits, HTTP failures, oversized or non-JSON bodies and Slack's ok false replies into
 * a SlackException, and its SlackProblem tells callers whether to retry, wait or ask for sign-in
 * again. The class keeps no token state: callers pass SlackTokens in and store what comes back.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace BrineZo.Sources.Online.Slack;

/// <summary>
/// Slack's web API with one user token, obtained through a PKCE sign-in and refreshed when it
/// carries an expiry.
/// </summary>
public sealed class SlackClient
{
    private HttpClient http;
    private string clientId;

    /// <summary>
    /// This 1 MiB cap applies both to a declared Content-Length and to the bytes actually read in
    /// ReadAsync.
    /// </summary>
    private const int MaxBytes = 1048576;

    private readonly Uri _api;
    private readonly Uri _authorize;

    /// <summary>Everything BrineZo asks Slack for.</summary>
    public static readonly string[] UserScopes = ["users.profile:read", "dnd:read"];

    public SlackClient(HttpClient http, string clientId, Uri? apiBase = null, Uri? authorizeBase = null)
    {
        this.http = http;
        this.clientId = clientId;

        _api = apiBase ?? new Uri("https://slack.com/api/");
        _authorize = authorizeBase ?? new Uri("https://slack.com/oauth/v2/authorize");
    }

    /// <summary>
    /// Without a client id no sign-in can start, and SlackSource checks this before signing in and
    /// when describing its state.
    /// </summary>
    public bool Configured => !string.IsNullOrWhiteSpace(clientId);

    /// <summary>
    /// The scopes are joined with commas into user_scope, which asks for user-token scopes. S256
    /// declares the challenge to be the SHA-256 of the verifier that ExchangeAsync sends later, and
    /// the same state value must come back on the redirect.
    /// </summary>
    public Uri AuthorizeUri(Uri redirect, string state, Auth.Pkce pkce) =>
        new($"{_authorize}?client_id={Uri.EscapeDataString(clientId)}" +
            $"&user_scope={Uri.EscapeDataString(string.Join(',', UserScopes))}" +
            $"&redirect_uri={Uri.EscapeDataString(redirect.AbsoluteUri)}" +
            $"&state={Uri.EscapeDataString(state)}" +
            $"&code_challenge={pkce.Challenge}&code_challenge_method=S256");

    /// <summary>
    /// Posts the code together with the PKCE verifier. Because previous is null, team and user id
    /// come only from this response and otherwise fall back to Slack and an empty string.
    /// </summary>
    public Task<SlackTokens> ExchangeAsync(string code, Uri redirect, Auth.Pkce pkce, DateTimeOffset now, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["code"] = code,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["code_verifier"] = pkce.Verifier,
        }, now, previous: null, ct);

    /// <summary>
    /// With no stored refresh token, the throw happens while the form is built, before any request,
    /// and it marks the sign-in as dead rather than retry-able.
    /// </summary>
    public Task<SlackTokens> RefreshAsync(SlackTokens tokens, DateTimeOffset now, CancellationToken ct) =>
        TokenAsync(new Dictionary<string, string>
        {
            ["client_id"] = clientId,
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = tokens.RefreshToken
                ?? throw new SlackException(SlackProblem.NeedsSignInAgain, "no_refresh_token"),
        }, now, tokens, ct);

    /// <summary>
    /// Huddle state is read from the profile, Do Not Disturb from its own call.
    /// </summary>
    public async Task<SlackStatus> GetStatusAsync(SlackTokens tokens, DateTimeOffset now, CancellationToken ct)
    {
        // The two calls run one after the other, and each document is disposed when the method
        // returns, after its values have been read.
        using var profile = await CallAsync("users.profile.get", tokens.AccessToken, ct);
        // Only the exact string in_a_huddle counts; a missing profile or any other value reads as
        // not in a huddle.
        bool huddle = profile.RootElement.TryGetProperty("profile", out var p)
            && Text(p, "huddle_state") == "in_a_huddle";

        using var dnd = await CallAsync("dnd.info", tokens.AccessToken, ct);
        return new SlackStatus(huddle, DndActive(dnd.RootElement, now));
    }

    /// <summary>
    /// Whether Slack reports Do Not Disturb right now. A snooze counts until its end time and then
    /// stops even if Slack has not cleared the flag; a snooze with no end counts until it is ended.
    /// </summary>
    public static bool DndActive(JsonElement dnd, DateTimeOffset now)
    {
        // A non-object, such as an unexpected array, means no Do Not Disturb.
        if (dnd.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // A snooze takes priority over the schedule. With snooze_endtime 1000, now at 999 seconds
        // gives true and now at 1000 gives false; a missing or non-integer end time keeps it true.
        if (dnd.TryGetProperty("snooze_enabled", out var snooze) && snooze.ValueKind == JsonValueKind.True)
        {
            if (Seconds(dnd, "snooze_endtime") is { } end)
            {
                return end > now.ToUnixTimeSeconds();
            }
            return true;
        }

        if (!dnd.TryGetProperty("dnd_enabled", out var enabled) || enabled.ValueKind != JsonValueKind.True)
        {
            return false;
        }
        // Scheduled Do Not Disturb counts only inside a half-open window. With start 100 and end
        // 200 the result is true at 100 and 150 and false at 200, and a missing timestamp gives
        // false.
        long at = now.ToUnixTimeSeconds();
        return Seconds(dnd, "next_dnd_start_ts") is { } start
            && Seconds(dnd, "next_dnd_end_ts") is { } until
            && start <= at && at < until;
    }

    /// <summary>Maps the error Slack sends back on the redirect. Anything unexpected is reported as an error.</summary>
    public static SlackProblem FromRedirectError(string error) =>
        error == "access_denied" ? SlackProblem.Cancelled
        : error.Contains("approv", StringComparison.OrdinalIgnoreCase) || error.Contains("restricted", StringComparison.OrdinalIgnoreCase)
            ? SlackProblem.NeedsAdminApproval
            : SlackProblem.Error;

    /// <summary>
    /// Used by both the code exchange and the refresh. Values absent from the response are taken
    /// from previous, so a refresh reply that omits the refresh token, team or user id keeps the
    /// stored ones.
    /// </summary>
    private async Task<SlackTokens> TokenAsync(Dictionary<string, string> form, DateTimeOffset now, SlackTokens? previous, CancellationToken ct)
    {
        using var response = await http.PostAsync(new Uri(_api, "oauth.v2.access"), new FormUrlEncodedContent(form), ct);
        using var doc = await ReadAsync(response, ct);
        var root = doc.RootElement;

        // A user token arrives inside authed_user; without it the top level is read instead.
        var user = root.TryGetProperty("authed_user", out var a) && a.ValueKind == JsonValueKind.Object ? a : root;

        string token = Text(user, "access_token")
            ?? throw new SlackException(SlackProblem.Error, "no_access_token");

        // An expires_in outside 1 second to 366 days is treated as no expiry, which leaves
        // ExpiresAt null so the token is never refreshed. A value of 43200 gives an expiry twelve
        // hours after now.
        long? ttl = Seconds(user, "expires_in") is { } s && s > 0 && s <= 366 * 24 * 3600 ? s : null;
        string? team = root.TryGetProperty("team", out var t) ? Text(t, "name") : null;

        return new SlackTokens(
            token,
            RefreshToken: Text(user, "refresh_token") ?? previous?.RefreshToken,
            ExpiresAt: ttl is { } n ? now.AddSeconds(n) : null,
            Team: team ?? previous?.Team ?? "Slack",
            UserId: Text(user, "id") ?? previous?.UserId ?? "");
    }

    /// <summary>
    /// These Slack methods take only the bearer token, so a plain GET with no query is enough. The
    /// caller owns and disposes the returned document.
    /// </summary>
    private async Task<JsonDocument> CallAsync(string method, string token, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_api, method));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, ct);
        return await ReadAsync(response, ct);
    }

    /// <summary>
    /// Slack reports failures with <c>ok</c> false and the reason in the body, and that reason is
    /// what distinguishes a dead sign-in from a retry-able one.
    /// </summary>
    private static async Task<JsonDocument> ReadAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // The 429 check comes before the general status test so the back-off is kept: the
        // Retry-After delta when it is sent as seconds, otherwise 60 seconds.
        if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
        {
            throw new SlackException(SlackProblem.RateLimited, "ratelimited",
                response.Headers.RetryAfter?.Delta ?? TimeSpan.FromSeconds(60));
        }
        // Other non-success statuses carry only the code, for example http_503, and count as a
        // plain error.
        if (!response.IsSuccessStatusCode)
        {
            throw new SlackException(SlackProblem.Error, $"http_{(int)response.StatusCode}");
        }

        // The body is small; a cap means an unexpected large page cannot grow the process before
        // it fails to parse as JSON.
        if (response.Content.Headers.ContentLength is { } length && length > MaxBytes)
        {
            throw new SlackException(SlackProblem.Error, "too_large");
        }
        using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        // Reading in 16 KiB chunks and checking before each write enforces the cap even when
        // Content-Length is missing or understated.
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > MaxBytes)
            {
                throw new SlackException(SlackProblem.Error, "too_large");
            }
            buffer.Write(chunk, 0, read);
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(buffer.ToArray());
        }
        catch (JsonException)
        {
            throw new SlackException(SlackProblem.Error, "not_json");
        }

        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            // The document is disposed before each throw because it will never reach a caller who
            // could dispose it.
            doc.Dispose();
            throw new SlackException(SlackProblem.Error, "not_an_object");
        }
        // Only a literal true ok returns the document, and ownership then passes to the caller.
        if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            return doc;
        }

        string error = Text(doc.RootElement, "error") ?? "unknown_error";
        doc.Dispose();
        // Token errors call for a new sign-in, which stops polling in SlackSource. An error
        // mentioning approv is treated as an admin block, and any other error as retry-able.
        SlackProblem problem = error switch
        {
            "invalid_auth" or "not_authed" or "token_expired" or "token_revoked"
                or "account_inactive" or "invalid_refresh_token" => SlackProblem.NeedsSignInAgain,
            "ratelimited" => SlackProblem.RateLimited,
            _ => error.Contains("approv", StringComparison.OrdinalIgnoreCase) ? SlackProblem.NeedsAdminApproval : SlackProblem.Error,
        };
        throw new SlackException(problem, error);
    }

    /// <summary>
    /// Returns null for a non-object, a missing name or a non-string value, so callers can chain
    /// defaults with ??.
    /// </summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Also returns null when the number has a fraction or does not fit a long; for example, 1.5
    /// gives null.
    /// </summary>
    private static long? Seconds(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
