using System.Text;

namespace BrineZo.Core;

/// <summary>Text convenience wrappers over the byte-oriented <see cref="ISecretStore"/>.</summary>
public static class SecretStoreExtensions
{
    /// <summary>The secret as UTF-8 text; null if nothing is stored under that kind.</summary>
    public static string? ReadText(this ISecretStore store, SecretKind kind)
    {
        // A null from the store means nothing is stored; an empty array means an empty string was
        // stored, and these two cases stay distinct.
        var bytes = store.Read(kind);
        return bytes is null ? null : Encoding.UTF8.GetString(bytes);
    }

    /// <summary>Stores the secret as UTF-8 text.</summary>
    public static void WriteText(this ISecretStore store, SecretKind kind, string value) =>
        store.Write(kind, Encoding.UTF8.GetBytes(value));
}
