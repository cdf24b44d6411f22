using System.Net.Http.Headers;
using System.Text.Json;

namespace BrineZo.Sources.Online.Google;

/// <summary>
/// Bounded reads for Google responses: a size cap plus a read deadline of its own. The wait
/// for bytes gets its own timeout and becomes one classified exception.
/// </summary>
internal static class GoogleHttp
{
    /// <summary>
    /// Error bodies are only mined for a short reason, so 64 KiB is ample.
    /// </summary>
    private const int MaxErrorBytes = 64 * 1024;

    public static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Reads one JSON object within the size and time bounds. The caller owns the disposal.
    /// Every wall throws <see cref="GoogleException"/>.
    /// </summary>
    public static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, int maxBytes,
        TimeSpan readTimeout, CancellationToken ct, bool tokenEndpoint)
    {
        using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
        read.CancelAfter(readTimeout);
        try
        {
            return await ReadJsonCoreAsync(response, maxBytes, read.Token, tokenEndpoint);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the deadline fired — a real cancellation propagates unchanged.
            throw new GoogleException(GoogleProblem.Error, "read_timeout");
        }
    }

    private static async Task<JsonDocument> ReadJsonCoreAsync(HttpResponseMessage response,
        int maxBytes, CancellationToken ct, bool tokenEndpoint)
    {
        // Non-success bodies go through the error path with its own 64 KiB cap instead of the
        // caller's maxBytes.
        if (!response.IsSuccessStatusCode)
            throw await ErrorAsync(response, ct, tokenEndpoint);

        var body = await ReadLimitedAsync(response, maxBytes, ct);
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            throw new GoogleException(GoogleProblem.Error, "not_json");
        }
        // A valid array or scalar still fails here; the document is disposed before throwing
        // because the caller never receives it.
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            doc.Dispose();
            throw new GoogleException(GoogleProblem.Error, "not_an_object");
        }
        return doc;
    }

    /// <summary>
    /// Classifies a non-success response. The reason is re-validated wherever Google put it;
    /// anything that fails validation counts as no reason.
    /// </summary>
    private static async Task<GoogleException> ErrorAsync(HttpResponseMessage response,
        CancellationToken ct, bool tokenEndpoint)
    {
        // A date-form Retry-After already in the past gives a negative wait.
        var status = (int)response.StatusCode;
        // Retry-After has delta and date forms.
        TimeSpan? wait = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } date
                ? date - DateTimeOffset.UtcNow : null);

        string? reason = null;
        try
        {
            using var doc = JsonDocument.Parse(
                await ReadLimitedAsync(response, MaxErrorBytes, ct));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var e))
            {
                reason = e.ValueKind == JsonValueKind.String
                    ? e.GetString()
                    : e.ValueKind == JsonValueKind.Object
                      && e.TryGetProperty("errors", out var errors)
                      && errors.ValueKind == JsonValueKind.Array
                      ? errors.EnumerateArray().Select(x => Text(x, "reason")).FirstOrDefault(r => r != null)
                      : null;
            }
        }
        catch (Exception ex) when (ex is JsonException or GoogleException)
        {
            // No body, not JSON, or unreadable — classification proceeds reasonless,
            // never as an escaping exception.
        }
        // Whatever came back, it is kept only when it is 1 to 64 ASCII letters, digits, '-' or
        // '_'; otherwise the action falls back to the status, such as "http_403".
        reason = reason is { Length: > 0 and <= 64 } && reason.All(c =>
            char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? reason : null;

        var action = reason ?? $"http_{status}";
        if (tokenEndpoint)
        {
            // On the token endpoint only invalid_grant asks for a new sign-in; a 401 there without
            // that reason stays a general error.
            var problem = reason == "invalid_grant" ? GoogleProblem.NeedsSignInAgain :
                status >= 500 || status == 429 ? GoogleProblem.RateLimited :
                GoogleProblem.Error;
            return new GoogleException(problem, action, wait);
        }
        // A 403 counts as rate limiting only with one of the quota reasons; any other 403 goes on
        // to the permission check below.
        if (status >= 500 || status == 429
            || (status == 403 && reason is
                "rateLimitExceeded" or "userRateLimitExceeded" or "quotaExceeded"))
        {
            return new GoogleException(GoogleProblem.RateLimited, action, wait);
        }
        // The suggested wait is passed only with rate-limit outcomes; every other outcome drops
        // it.
        return new GoogleException(status switch
        {
            401 => GoogleProblem.NeedsSignInAgain,
            403 when reason is "insufficientPermissions" or "forbidden" =>
                GoogleProblem.NotGranted,
            _ => GoogleProblem.Error
        }, action);
    }

    /// Reads the body bounded: Content-Length is only a hint, never the authority.
    private static async Task<byte[]> ReadLimitedAsync(HttpResponseMessage response, int maxBytes,
        CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength is { } length && length > maxBytes)
            throw new GoogleException(GoogleProblem.Error, "too_large");

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            // The cap is checked before each write, so the buffer never holds more than maxBytes,
            // whatever Content-Length claimed.
            if (buffer.Length + read > maxBytes)
                throw new GoogleException(GoogleProblem.Error, "too_large");
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    /// The validated string shape: anything else counts as absent.
    public static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
