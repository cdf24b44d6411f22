using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BrineZo.Sources.Online.Auth;

/// <summary>
/// The redirect target of a browser sign-in: a listener on the loopback address that takes the one
/// request the browser makes after the person approves, and answers it with a short page.
///
/// It listens from construction, so a busy port surfaces there as a SocketException, before the
/// browser is opened.
/// </summary>
public sealed class OAuthLoopback : IDisposable
{
    private readonly TcpListener _listener;

    /// <summary>Port 0 takes any free port; a fixed one suits apps registered with an exact redirect.</summary>
    public OAuthLoopback(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
    }

    public int Port { get; }

    private string _path = "/";

    /// <summary>The address to register with the provider; the callback is taken only on this path.</summary>
    public Uri RedirectUri(string path, string host)
    {
        _path = "/" + path.TrimStart('/');
        return new Uri($"http://{host}:{Port}{_path}");
    }

    /// <summary>
    /// Waits for the browser's callback on the redirect path. A state other than
    /// <paramref name="state"/> comes back as the error <c>state_mismatch</c>; running out of
    /// <paramref name="timeout"/> cancels like <paramref name="ct"/>.
    /// </summary>
    public async Task<OAuthCallback> WaitAsync(string state, TimeSpan timeout, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeout);
        var result = new TaskCompletionSource<OAuthCallback>(TaskCreationOptions.RunContinuationsAsynchronously);
        var accepting = AcceptAsync(state, result, wait.Token);
        try
        {
            return await result.Task.WaitAsync(wait.Token);
        }
        finally
        {
            wait.Cancel();
            try { await accepting; } catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { }
        }
    }

    public void Dispose() => _listener.Stop();

    /// <summary>
    /// Each connection is served on its own, because browsers open spare connections that never
    /// send a request, and one of those must not hold up the real callback.
    /// </summary>
    private async Task AcceptAsync(string state, TaskCompletionSource<OAuthCallback> result, CancellationToken ct)
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync(ct);
            _ = ServeAsync(client, state, result, ct);
        }
    }

    private async Task ServeAsync(TcpClient client, string state, TaskCompletionSource<OAuthCallback> result, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var target = await ReadRequestLineAsync(stream, ct);
            // Anything else the browser asks for (a favicon, a stray tab) is turned away and the wait goes on.
            if (target is null || !Uri.TryCreate(new Uri("http://localhost"), target, out var url) || url.AbsolutePath != _path)
            {
                await AnswerAsync(stream, "404 Not Found", "Not found.", ct);
                return;
            }

            var query = Query(url.Query);
            var callback = query.GetValueOrDefault("state") != state
                ? new OAuthCallback("", "state_mismatch")
                : query.TryGetValue("error", out var error)
                    ? new OAuthCallback("", error)
                    : new OAuthCallback(query.GetValueOrDefault("code") ?? "", query.ContainsKey("code") ? null : "no_code");
            // The page goes out before the result, so the browser has it before the listener closes.
            await AnswerAsync(stream, "200 OK", callback.Error is null
                ? "Signed in. You can close this tab and go back to BrineZo."
                : "Sign-in didn't finish. You can close this tab and try again from BrineZo.", ct);
            result.TrySetResult(callback);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException)
        {
        }
    }

    /// <summary>The request target of the first line; the headers after it are read and dropped.</summary>
    private static async Task<string?> ReadRequestLineAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[8192];
        var text = new StringBuilder();
        // Only the head is needed; a request that sends more than 8 KiB of it is not a browser redirect.
        while (!text.ToString().Contains("\r\n\r\n") && text.Length < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            text.Append(Encoding.ASCII.GetString(buffer, 0, read));
        }
        var parts = text.ToString().Split("\r\n")[0].Split(' ');
        return parts.Length == 3 && parts[0] == "GET" && parts[1].StartsWith('/') ? parts[1] : null;
    }

    private static async Task AnswerAsync(Stream stream, string status, string message, CancellationToken ct)
    {
        var body = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>BrineZo</title><p>{message}</p>");
        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/html; charset=utf-8\r\n" +
            $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct);
        await stream.WriteAsync(body, ct);
    }

    private static Dictionary<string, string> Query(string query) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2))
            .GroupBy(p => Uri.UnescapeDataString(p[0].Replace('+', ' ')))
            .ToDictionary(g => g.Key, g => Uri.UnescapeDataString((g.First().ElementAtOrDefault(1) ?? "").Replace('+', ' ')));
}

/// <summary>What the browser brought back: the code, or the provider's error (then Code is empty).</summary>
public sealed record OAuthCallback(string Code, string? Error);
