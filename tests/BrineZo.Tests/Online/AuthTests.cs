using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using BrineZo.Sources.Online.Auth;

namespace BrineZo.Tests.Online;

public class AuthTests
{
    [Fact]
    public void PkceChallengeIsBase64UrlSha256OfTheVerifier()
    {
        var pkce = Pkce.Create();
        var expected = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(pkce.Verifier)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal(expected, pkce.Challenge);
        Assert.InRange(pkce.Verifier.Length, 43, 128);
        Assert.Matches("^[A-Za-z0-9_-]+$", pkce.Verifier + Pkce.NewState());
        Assert.NotEqual(pkce.Verifier, Pkce.Create().Verifier);
    }

    [Theory]
    [InlineData("code=abc&state=s1", "abc", null)]
    [InlineData("code=abc&state=forged", "", "state_mismatch")]
    [InlineData("error=access_denied&state=s1", "", "access_denied")]
    public async Task LoopbackTakesTheCallbackOnItsPath(string query, string code, string? error)
    {
        using var loopback = new OAuthLoopback();
        var redirect = loopback.RedirectUri("cb", "127.0.0.1");
        var wait = loopback.WaitAsync("s1", TimeSpan.FromSeconds(5), CancellationToken.None);
        // A spare connection that never sends a request, as browsers open, holds nothing up.
        using var idle = new TcpClient();
        await idle.ConnectAsync(System.Net.IPAddress.Loopback, loopback.Port);
        using var http = new HttpClient();
        // Another path is turned away and the wait goes on.
        Assert.Equal(404, (int)(await http.GetAsync(new Uri(redirect, "/favicon.ico"))).StatusCode);
        var page = await http.GetAsync(redirect + "?" + query);
        var callback = await wait;
        Assert.Equal(200, (int)page.StatusCode);
        Assert.Equal(code, callback.Code);
        Assert.Equal(error, callback.Error);
    }

    [Fact]
    public async Task LoopbackTimesOutAsCancelledAndABusyPortThrows()
    {
        using var first = new OAuthLoopback();
        Assert.Throws<SocketException>(() => new OAuthLoopback(first.Port));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => first.WaitAsync("s", TimeSpan.FromMilliseconds(50), CancellationToken.None));
    }
}
