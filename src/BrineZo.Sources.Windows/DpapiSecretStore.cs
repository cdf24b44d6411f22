using System.IO;
using System.Security.Cryptography;
using System.Text;
using BrineZo.Core;

namespace BrineZo.Sources.Windows;

/// <summary>
/// Secrets under %LocalAppData%\BrineZo\secrets\, each its own DPAPI blob at
/// CurrentUser scope. Corrupt or unreadable reads as absent.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrineZo.secrets.v1");
    private readonly string _folder;
    private readonly object _lock = new();

    public DpapiSecretStore(string? folder = null)
    {
        _folder = folder ?? DefaultFolder;
    }

    /// <summary>Where secrets live unless a caller passes a folder. LocalAppData, not
    /// Roaming.</summary>
    public static string DefaultFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrineZo", "secrets");

    public byte[]? Read(SecretKind kind)
    {
        // One lock per instance serialises reads, writes and deletes on the same folder; separate
        // instances share nothing.
        lock (_lock)
        {
            var path = PathFor(kind);
            if (!File.Exists(path)) return null;
            try
            {
                // Blobs must be read with the same entropy and scope they were written with, so
                // changing Entropy makes every stored secret read as absent.
                return ProtectedData.Unprotect(
                    File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                return null; // written under another user, or corrupt: treated as absent
            }
        }
    }

    public void Write(SecretKind kind, byte[] value)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_folder);
            var path = PathFor(kind);
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, ProtectedData.Protect(
                value, Entropy, DataProtectionScope.CurrentUser));
            // Writing to a temp file and then moving it over the target means a reader never sees
            // a half-written blob.
            File.Move(tmp, path, overwrite: true);
        }
    }

    public void Delete(SecretKind kind)
    {
        // Deleting a missing secret does not throw.
        lock (_lock) File.Delete(PathFor(kind));
    }

    /// <summary>
    /// One file per kind, named from the enum value, e.g. a kind named Token maps to Token.bin.
    /// </summary>
    private string PathFor(SecretKind kind) => Path.Combine(_folder, kind + ".bin");
}
