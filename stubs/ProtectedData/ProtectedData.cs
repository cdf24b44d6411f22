// Stands in for System.Security.Cryptography.ProtectedData (Windows' DPAPI) in the Linux
// configuration. Seals with AES-GCM under a per-user key, 32 random bytes made on first use in
// BrineZo/dpapi.key under the user's local app data, readable by the owner only. The entropy is
// bound in as associated data, so a wrong entropy or a damaged blob throws CryptographicException
// as DPAPI does. A blob is nonce (12 bytes), tag (16), ciphertext. Only the members the code calls.
namespace System.Security.Cryptography;

internal static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize),
            blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var data = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        // A tag that doesn't match throws AuthenticationTagMismatchException, a CryptographicException.
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), data, optionalEntropy);
        return data;
    }

    /// <summary>The user's key; the first process to make it wins, others read that one.</summary>
    private static byte[] Key()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrineZo", "dpapi.key");
        if (File.Exists(path)) return File.ReadAllBytes(path);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = $"{path}.{Environment.ProcessId}.tmp";
        File.WriteAllBytes(tmp, []);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllBytes(tmp, RandomNumberGenerator.GetBytes(32));
        try { File.Move(tmp, path, overwrite: false); }
        catch (IOException) { File.Delete(tmp); }
        return File.ReadAllBytes(path);
    }
}
