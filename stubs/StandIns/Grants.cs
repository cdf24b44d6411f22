// The sign-in half shared by the Slack and Google stand-ins, as an installed app meets it: a code
// handed out on the authorize page, redeemable once, by the same client and redirect, with the
// PKCE verifier whose SHA-256 the page was given; then access tokens that expire and refresh
// tokens that make new ones until revoked.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace StandIns;

public enum TokenCheck { Missing, Unknown, Expired, Valid }

public sealed class Grants(TimeSpan accessLifetime, string? clientId)
{
    private sealed record Code(string ClientId, string Redirect, string Challenge, string Scope);

    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _access = new();
    private readonly ConcurrentDictionary<string, string> _refresh = new();

    public TimeSpan AccessLifetime => accessLifetime;

    /// <summary>Any client id when none was given on the command line, else only that one.</summary>
    public bool KnowsClient(string? id) => !string.IsNullOrEmpty(id) && (clientId is null || id == clientId);

    /// <summary>Only a loopback address: an installed app's redirect, and never off this machine.</summary>
    public static bool IsLoopbackRedirect(string? redirect) =>
        Uri.TryCreate(redirect, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback;

    public string NewCode(string clientId, string redirect, string challenge, string scope)
    {
        var code = NewSecret("code");
        _codes[code] = new Code(clientId, redirect, challenge, scope);
        return code;
    }

    /// <summary>The scope the code grants, or null when the code, client, redirect or verifier doesn't match.</summary>
    public string? Redeem(string? code, string? clientId, string? redirect, string? verifier)
    {
        if (code is null || !_codes.TryRemove(code, out var granted)) return null;
        var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? "")))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return granted.ClientId == clientId && granted.Redirect == redirect && granted.Challenge == challenge
            ? granted.Scope : null;
    }

    public (string Access, string Refresh) Issue(string prefix, string scope)
    {
        var refresh = NewSecret(prefix + "r");
        _refresh[refresh] = scope;
        return (NewAccess(prefix), refresh);
    }

    /// <summary>A new access token for a live refresh token; with <paramref name="rotate"/> the refresh token is replaced too.</summary>
    public (string Access, string Refresh, string Scope)? Refresh(string prefix, string? refresh, bool rotate)
    {
        if (refresh is null || !(rotate ? _refresh.TryRemove(refresh, out var scope) : _refresh.TryGetValue(refresh, out scope)))
            return null;
        if (rotate)
        {
            refresh = NewSecret(prefix + "r");
            _refresh[refresh] = scope;
        }
        return (NewAccess(prefix), refresh, scope);
    }

    public bool Revoke(string? token) => token is not null && (_refresh.TryRemove(token, out _) | _access.TryRemove(token, out _));

    /// <summary>The bearer token of a request, checked.</summary>
    public TokenCheck Check(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return TokenCheck.Missing;
        return !_access.TryGetValue(header[7..], out var expires) ? TokenCheck.Unknown
            : expires <= DateTimeOffset.UtcNow ? TokenCheck.Expired : TokenCheck.Valid;
    }

    private string NewAccess(string prefix)
    {
        var access = NewSecret(prefix);
        _access[access] = DateTimeOffset.UtcNow + accessLifetime;
        return access;
    }

    private static string NewSecret(string prefix) => prefix + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
