/*
 * Reads an executable's Authenticode signature and reports four things: the Windows trust verdict,
 * the signer's name and organization, the thumbprint of the root its chain reaches, and its
 * extended key usages. Read returns null when the file is missing or carries no signer
 * certificate. Otherwise the verdict comes from two WinVerifyTrust calls, a verify and then a
 * close, made on a native copy of the file path. A separate local X509Chain build, fed with the
 * certificates carried in the file plus the embedded root, supplies the root thumbprint. That
 * thumbprint is worked out whatever the verdict was.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrineZo.App.Services;

/// <summary>
/// Reads the Authenticode signature of an executable the way Windows does: asks WinVerifyTrust
/// for the verdict and reads the PE's signer certificate.
///
/// The chain to the root is built locally, without revocation checks or downloads, so the check
/// works with the machine offline.
/// </summary>
public sealed class AuthenticodeReader : ISignatureReader
{
    /// <summary>
    /// WinVerifyTrust results that Read reports as UntrustedRoot rather than Invalid.
    /// </summary>
    private const int CertEUntrustedRoot = -2146762487;
    private const int CertEChaining = -2146762486;

    /// <summary>Embedded copy of the Microsoft Identity Verification root certificate authority (expires 2045). It is added to the local chain build so the signer's root can be identified without the registry or any network access.</summary>
    public static readonly byte[] PublisherRootCertificate = Convert.FromBase64String(
        "MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3" +
        "MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgw" +
        "RgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2Vy" +
        "dGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2" +
        "MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBv" +
        "cmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9u" +
        "IFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEB" +
        "AQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3" +
        "C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwn" +
        "B+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7is" +
        "mtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39" +
        "YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54t" +
        "Yi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4" +
        "MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4Y" +
        "DjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYc" +
        "i2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDs" +
        "ugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9" +
        "xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9Vb" +
        "pQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNV" +
        "HQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJ" +
        "KoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2" +
        "alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXr" +
        "ST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSqyu" +
        "qu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+" +
        "iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7" +
        "sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH" +
        "4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+" +
        "5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rl" +
        "d3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+" +
        "Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd" +
        "20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i");

    /// <summary>
    /// Action identifier for every WinVerifyTrust call; it is copied to a local before use because
    /// the native parameter is ref and a static readonly field cannot be passed by ref.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Keeps the extern apart from the private managed wrapper of the same name.
    /// </summary>
    private static class NativeMethods
    {
        /// <summary>
        /// ExactSpelling stops the runtime from probing for A or W suffixed exports.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WinTrustData data);
    }

    /// <summary>
    /// The status and the root thumbprint are worked out independently, so an Invalid signature can
    /// still report the root its chain reaches.
    /// </summary>
    public SignatureInfo? Read(string path)
    {
        if (!File.Exists(path)) return null;

        X509Certificate2 certificate;
        // CreateFromSignedFile throws CryptographicException for a file with no embedded signer,
        // which becomes a null result.
        try { certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }

        // The signer certificate is disposed when Read returns, so SignatureInfo gets only strings
        // and lists taken from it.
        using (certificate)
        {
            // A result of 0 gives Trusted, the two chaining codes give UntrustedRoot, and every
            // other value, including unknown ones, gives Invalid.
            var status = WinVerifyTrust(path) switch
            {
                0 => SignatureStatus.Trusted,
                // Windows cannot build a chain to a root it trusts.
                CertEChaining or CertEUntrustedRoot => SignatureStatus.UntrustedRoot,
                _ => SignatureStatus.Invalid,
            };

            using var trustedRoot = X509CertificateLoader.LoadCertificate(PublisherRootCertificate);

            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // Expired certificates still chain, and a root missing from the machine store still
            // ends the chain instead of failing it.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.DisableCertificateDownloads = true;
            // Without the carried intermediates, the build could stop at the signer itself.
            chain.ChainPolicy.ExtraStore.AddRange(CarriedCertificates(path));
            // Lets the chain end on the embedded root even when this machine's store does not hold
            // it.
            chain.ChainPolicy.ExtraStore.Add(trustedRoot);
            // The Build result is ignored; only the elements it assembled are used.
            chain.Build(certificate);
            // The last element is whatever the build reached, which may be the signer itself if
            // nothing above it was found; with no elements the root is null.
            var root = chain.ChainElements.Count > 0 ? chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint : null;

            // OIDs with a null Value become empty strings; a certificate without the extension
            // gives an empty list.
            var ekus = certificate.Extensions
                .OfType<X509EnhancedKeyUsageExtension>()
                .SelectMany(e => e.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>())
                .Select(o => o.Value ?? "")
                .ToList();

            // GetNameInfo with false reads the subject, not the issuer.
            return new SignatureInfo(status, certificate.GetNameInfo(X509NameType.SimpleName, false), Organization(certificate.SubjectName), root, ekus);
        }
    }

    /// <summary>The certificates embedded in a signature container: the intermediate the subscriber was issued through, which WinVerifyTrust consults internally but which a local chain build does not. Without it a freshly issued certificate reads as chaining to nothing at all.</summary>
    public static X509Certificate2Collection CarriedCertificates(string path)
    {
        var store = new X509Certificate2Collection();
        // Any CryptographicException leaves the collection empty, so the chain build just gets no
        // extra certificates.
        try { store.Import(path); }
        catch (System.Security.Cryptography.CryptographicException) { /* unsigned or unreadable: carry nothing */ }
        return store;
    }

    private static string? Organization(X500DistinguishedName name) =>
        name.EnumerateRelativeDistinguishedNames(reversed: true)
            .FirstOrDefault(r => r.GetSingleElementType().Value == "2.5.4.10")?.GetSingleElementValue();

    /// <summary>
    /// Returns the verdict of the verify call; the close call's result is discarded.
    /// </summary>
    private static int WinVerifyTrust(string path)
    {
        var file = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        // WinTrustData holds only a pointer to the file info, so the structure is placed in
        // unmanaged memory for the duration of the calls.
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        // StructureToPtr also allocates a native copy of the path string, which must be released
        // later.
        Marshal.StructureToPtr(file, filePtr, false);

        // The finally releases the native memory even if a call throws.
        try
        {
            // WTD_UI_NONE (2); WTD_STATEACTION_VERIFY (1), then CLOSE (2) to release the state data.
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pFile = filePtr,
                dwStateAction = 1,
                dwProvFlags = 0x1000 | 0x0010,  // WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE
            };
            var action = GenericVerifyV2;
            // An hwnd of -1 asks for no interactive user; the verify call fills data.hWVTStateData
            // through the ref.
            var verdict = NativeMethods.WinVerifyTrust(-1, ref action, ref data);
            // The close call reuses the same data, with the state handle from the verify call, so
            // that state is released.
            data.dwStateAction = 2;
            NativeMethods.WinVerifyTrust(-1, ref action, ref data);
            return verdict;
        }
        finally
        {
            // Frees the marshaled path string first; FreeHGlobal only frees the block holding the
            // structure.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Field order and types must match the native structure; nint fields keep pointer size right
    /// on both 32- and 64-bit.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        /// <summary>
        /// Left zero, so the file is identified by its path alone.
        /// </summary>
        public nint hFile;
        public nint pgKnownSubject;
    }
}
