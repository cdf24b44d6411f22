/*
 * Reads, writes and deletes byte secrets keyed by SecretKind; Read may return null.
 */
namespace BrineZo.Core;

public interface ISecretStore
{
    byte[]? Read(SecretKind kind);

    void Write(SecretKind kind, byte[] value);

    void Delete(SecretKind kind);
}
