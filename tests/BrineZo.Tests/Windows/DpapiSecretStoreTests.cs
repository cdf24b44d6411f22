using System.Security.Cryptography;
using System.Text;
using BrineZo.Core;
using BrineZo.Sources.Windows;

namespace BrineZo.Tests.Windows;

/// <summary>Secrets sealed per user (the ProtectedData stand-in here), one file per kind.</summary>
public sealed class DpapiSecretStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("brinezo-secrets-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Secret_is_written_sealed_read_back_and_deleted()
    {
        var store = new DpapiSecretStore(_folder);
        var secret = Encoding.UTF8.GetBytes("""{"refresh":"1//token","calendar":"primary"}""");

        store.Write(SecretKind.GoogleTokens, secret);

        var file = Path.Combine(_folder, "GoogleTokens.bin");
        Assert.DoesNotContain("1//token", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal(secret, new DpapiSecretStore(_folder).Read(SecretKind.GoogleTokens));
        store.Delete(SecretKind.GoogleTokens);
        Assert.Null(store.Read(SecretKind.GoogleTokens));
        store.Delete(SecretKind.GoogleTokens);
    }

    [Theory]
    [InlineData("damaged")]
    [InlineData("other entropy")]
    public void Blob_that_does_not_open_reads_as_absent(string fault)
    {
        var store = new DpapiSecretStore(_folder);
        var file = Path.Combine(_folder, "SlackTokens.bin");
        store.Write(SecretKind.SlackTokens, [1, 2, 3, 4]);
        var blob = File.ReadAllBytes(file);
        if (fault == "damaged") blob[^1] ^= 0x40;
        else blob = ProtectedData.Protect([1, 2, 3, 4], "another.app"u8.ToArray(), DataProtectionScope.CurrentUser);
        File.WriteAllBytes(file, blob);

        Assert.Null(store.Read(SecretKind.SlackTokens));
    }
}
