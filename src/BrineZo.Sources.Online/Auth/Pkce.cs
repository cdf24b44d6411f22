using System.Security.Cryptography;
using System.Text;

namespace BrineZo.Sources.Online.Auth;

/// <summary>
/// One PKCE pair (RFC 7636) for a browser sign-in without a client secret: the verifier stays in
/// memory until the code exchange, the challenge goes out in the authorize address.
/// </summary>
public sealed class Pkce
{
    private Pkce(string verifier)
    {
        Verifier = verifier;
        // S256: base64url of the SHA-256 of the verifier's ASCII bytes.
        Challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
    }

    /// <summary>43 characters from 32 random bytes, inside the 43–128 the RFC allows.</summary>
    public string Verifier { get; }

    /// <summary>Already URL-safe, so it goes into a query unescaped.</summary>
    public string Challenge { get; }

    public static Pkce Create() => new(Base64Url(RandomNumberGenerator.GetBytes(32)));

    /// <summary>A fresh value for the <c>state</c> parameter, matched when the browser comes back.</summary>
    public static string NewState() => Base64Url(RandomNumberGenerator.GetBytes(16));

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
