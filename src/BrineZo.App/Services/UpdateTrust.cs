using System.Collections.Generic;

namespace BrineZo.App.Services;

/// <summary>
/// Outcome of checking the signature of an update package. Plain data; no platform types.
/// </summary>
public enum SignatureStatus
{
    /// <summary>
    /// As the first member this is 0, the enum default, so an unset Status reads as Invalid.
    /// </summary>
    Invalid,
    /// <summary>The signature verifies but its chain ends at a root Windows doesn't trust.</summary>
    UntrustedRoot,
    Trusted,
}

/// <summary>What the downloader learned about a package's provenance.</summary>
/// <param name="Status">Whether the package was signed or not, or we couldn't tell.</param>
/// <param name="SignerName">Name of the signer.</param>
/// <param name="Organization">Organization of the signer.</param>
/// <param name="RootThumbprint">Thumbprint of the chain root.</param>
/// <param name="Ekus">EKU OID values of the signing certificate.</param>
public sealed record SignatureInfo(
    SignatureStatus Status,
    string SignerName,
    string? Organization,
    string? RootThumbprint,
    IReadOnlyList<string> Ekus);

/// <summary>The downloader's go/no-go for a package.</summary>
/// <param name="Ok">Whether the package may be installed.</param>
/// <param name="Reason">Human-readable reason for the verdict.</param>
public sealed record PackageVerdict(bool Ok, string? Reason)
{
    /// <summary>
    /// One shared instance; records compare by value, so any new(true, null) equals it.
    /// </summary>
    public static readonly PackageVerdict Pass = new(true, null);

    /// <summary>
    /// Ok is always false here; the reason is stored unchecked.
    /// </summary>
    public static PackageVerdict Fail(string reason) => new(false, reason);
}
