using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrineZo.Core;

namespace BrineZo.App.Plugins;

// Per-plugin bearer tokens. Only a SHA-256 hash of each token is kept, in the plugin secrets
// blob; the plaintext is never stored here.
public sealed class PluginTokens
{
    private readonly ISecretStore _secrets;
    private Dictionary<string, byte[]> _hashes;
    private readonly object _lock = new();

    public PluginTokens(ISecretStore secrets)
    {
        _secrets = secrets;
        _hashes = Load();
    }

    public static string NewToken() => Base64Url(RandomNumberGenerator.GetBytes(32));
    public static string NewRequestId() => Base64Url(RandomNumberGenerator.GetBytes(16));
    // Unkeyed SHA-256 is deliberate: the 256-bit-entropy input makes brute force infeasible.
    public static byte[] Hash(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));

    public void Add(string pluginId, string token)
    {
        lock (_lock)
        {
            // Adding again for an existing plugin replaces its hash, so the old token stops
            // matching.
            _hashes[pluginId] = Hash(token);
            Save();
        }
    }

    public void Remove(string pluginId)
    {
        lock (_lock)
        {
            if (_hashes.Remove(pluginId))
            {
                Save();
            }
        }
    }

    // Drop hashes for plugins no longer approved (uninstalled or revoked).
    public void Prune(IEnumerable<string> approvedIds)
    {
        // Built before taking the lock so enumerating approvedIds does not run while the lock is
        // held.
        HashSet<string> keep = [.. approvedIds];
        lock (_lock)
        {
            // Keys are copied to a list first because a dictionary cannot be changed while it is
            // being enumerated.
            List<string> drop = [.. _hashes.Keys.Where(k => !keep.Contains(k))];
            foreach (string k in drop)
            {
                _hashes.Remove(k);
            }
            if (drop.Count > 0)
            {
                Save();
            }
        }
    }

    public bool Has(string pluginId)
    {
        lock (_lock)
        {
            return _hashes.ContainsKey(pluginId);
        }
    }

    // Constant-time compare against every hash (no early exit that would leak which plugin).
    public string? Find(string? token)
    {
        // Tokens longer than 200 chars are rejected before hashing; a real token from NewToken is
        // 43 chars (32 bytes in unpadded base64url).
        if (string.IsNullOrEmpty(token) || token.Length > 200)
        {
            return null;
        }
        byte[] h = Hash(token);
        string? match = null;
        lock (_lock)
        {
            // Every entry is compared even after a match, so the time taken does not depend on
            // which plugin matched or where it sits in the dictionary.
            foreach ((string id, byte[] bytes) in _hashes)
            {
                if (CryptographicOperations.FixedTimeEquals(h, bytes))
                {
                    match = id;
                }
            }
        }
        return match;
    }

    private Dictionary<string, byte[]> Load()
    {
        try
        {
            byte[]? blob = _secrets.Read(SecretKind.PluginTokenHashes);
            if (blob is null)
            {
                // Ordinal keys so plugin ids match byte for byte, regardless of culture or case.
                return new(StringComparer.Ordinal);
            }
            Dictionary<string, string> stored = JsonSerializer.Deserialize<Dictionary<string, string>>(blob) ?? [];
            // Drop any entry that is not 64 chars long; a corrupt blob must degrade to
            // "no plugins authorized", never break startup.
            return stored.Where(kv => kv.Value.Length == 64)
                         .ToDictionary(kv => kv.Key, kv => Convert.FromHexString(kv.Value), StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is JsonException or FormatException)
        {
            return new(StringComparer.Ordinal);
        }
    }

    private void Save()
    {
        // With no hashes left the blob is deleted, and a later Load sees null and starts empty.
        if (_hashes.Count == 0)
        {
            // Storing an empty object would be pointless.
            _secrets.Delete(SecretKind.PluginTokenHashes);
            return;
        }
        // Lowercase hex of a 32-byte hash is 64 chars, which is the length Load accepts.
        Dictionary<string, string> hex = _hashes.ToDictionary(kv => kv.Key, kv => Convert.ToHexStringLower(kv.Value));
        _secrets.Write(SecretKind.PluginTokenHashes, JsonSerializer.SerializeToUtf8Bytes(hex));
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
