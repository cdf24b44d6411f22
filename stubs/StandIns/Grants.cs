// The sign-in half shared by the Slack and Google stand-ins, as an installed app meets it: a code
// handed out on the authorize page, redeemable once, by the same client and redirect, with the
// PKCE verifier whose SHA-256 the page was given; then access tokens that expire and refresh
// tokens that make new ones until revoked. The graph stand-in's Microsoft sign-in shares it too.
// KeepIn keeps the tokens in a file, so a later start of a stand-in still takes those it gave out,
// as a service keeps its grants across its own restarts.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;

namespace StandIns;

public enum TokenCheck { Missing, Unknown, Expired, Valid }

public sealed class Grants(TimeSpan accessLifetime, string? clientId)
{
    private sealed record Code(string ClientId, string Redirect, string Challenge, string Scope);

    /// <summary>The tokens as the file keeps them: access tokens with their expiry, refresh tokens with their scope.</summary>
    private sealed record Kept(Dictionary<string, DateTimeOffset> Access, Dictionary<string, string> Refresh);

    private readonly ConcurrentDictionary<string, Code> _codes = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _access = new();
    private readonly ConcurrentDictionary<string, string> _refresh = new();
    private string? _file;

    public TimeSpan AccessLifetime => accessLifetime;

    /// <summary>Takes the tokens a former start kept in <paramref name="file"/> and keeps each change there; null keeps them in memory only.</summary>
    public Grants KeepIn(string? file)
    {
        _file = file;
        if (file is not null && File.Exists(file) && JsonSerializer.Deserialize<Kept>(File.ReadAllText(file)) is { } kept)
        {
            foreach (var (token, expires) in kept.Access) _access[token] = expires;
            foreach (var (token, scope) in kept.Refresh) _refresh[token] = scope;
        }
        return this;
    }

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
        var challenge = WebEncoders.Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier ?? "")));
        return granted.ClientId == clientId && granted.Redirect == redirect && granted.Challenge == challenge
            ? granted.Scope : null;
    }

    public (string Access, string Refresh) Issue(string prefix, string scope)
    {
        var refresh = NewSecret(prefix + "r");
        _refresh[refresh] = scope;
        var access = NewAccess(prefix);
        Save();
        return (access, refresh);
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
        var access = NewAccess(prefix);
        Save();
        return (access, refresh, scope);
    }

    public bool Revoke(string? token)
    {
        var revoked = token is not null && (_refresh.TryRemove(token, out _) | _access.TryRemove(token, out _));
        if (revoked) Save();
        return revoked;
    }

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

    /// <summary>Writes the live tokens to the file, when there is one; expired access tokens are left out.</summary>
    private void Save()
    {
        if (_file is null) return;
        lock (_refresh)
            File.WriteAllText(_file, JsonSerializer.Serialize(new Kept(
                _access.Where(a => a.Value > DateTimeOffset.UtcNow).ToDictionary(), new Dictionary<string, string>(_refresh))));
    }

    private static string NewSecret(string prefix) => prefix + "-" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
}
