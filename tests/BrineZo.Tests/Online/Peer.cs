using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BrineZo.Core;

namespace BrineZo.Tests.Online;

/// <summary>
/// The remote side for these tests: an HTTP/1.1 peer on 127.0.0.1 (TLS when given a certificate),
/// one request per connection, answered by the test's handler; a WebSocket upgrade goes to
/// <c>socket</c>.
/// </summary>
sealed class Peer : IDisposable
{
    public sealed record Request(string Method, string Path, Dictionary<string, string> Query,
        Dictionary<string, string> Headers, string Body)
    {
        public Dictionary<string, string> Form => Parse(Body);
        public string? Header(string name) => Headers.GetValueOrDefault(name.ToLowerInvariant());
    }

    public sealed record Reply(int Status, string Body = "", params (string Name, string Value)[] Headers);

    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly CancellationTokenSource _stop = new();
    readonly Func<Request, Reply> _handle;
    readonly X509Certificate2? _cert;
    readonly Func<Request, WebSocket, Task>? _socket;

    public Peer(Func<Request, Reply> handle, X509Certificate2? cert = null, Func<Request, WebSocket, Task>? socket = null)
    {
        (_handle, _cert, _socket) = (handle, cert, socket);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public Uri Base => new($"{(_cert is null ? "http" : "https")}://127.0.0.1:{Port}/");
    public ConcurrentQueue<Request> Seen { get; } = new();

    public void Dispose() { _stop.Cancel(); _listener.Stop(); }

    /// <summary>A self-signed certificate for 127.0.0.1, and an HttpClient that trusts only it.</summary>
    public static (X509Certificate2 Cert, HttpClient Http) Tls()
    {
        var cert = Certificate.Value;
        var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, c, _, _) => c?.Thumbprint == cert.Thumbprint };
        return (cert, new HttpClient(handler));
    }

    static readonly Lazy<X509Certificate2> Certificate = new(() =>
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    });

    public static Dictionary<string, string> Parse(string query) =>
        query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
            .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString((p.ElementAtOrDefault(1) ?? "").Replace('+', ' ')));

    async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = ServeAsync(client);
        }
    }

    async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        try
        {
            Stream stream = client.GetStream();
            if (_cert is not null)
            {
                var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(_cert);
                stream = tls;
            }
            var request = await ReadAsync(stream);
            Seen.Enqueue(request);
            if (_socket is not null && request.Header("upgrade") == "websocket")
            {
                var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(
                    request.Header("sec-websocket-key") + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n" +
                    $"Connection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
                using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
                await _socket(request, ws);
                return;
            }
            var reply = _handle(request);
            var body = Encoding.UTF8.GetBytes(reply.Body);
            var head = new StringBuilder($"HTTP/1.1 {reply.Status} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n");
            foreach (var (name, value) in reply.Headers) head.Append($"{name}: {value}\r\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head.Append("\r\n").ToString()));
            await stream.WriteAsync(body);
        }
        catch (Exception e) when (e is IOException or SocketException or WebSocketException or ObjectDisposedException) { }
    }

    static async Task<Request> ReadAsync(Stream stream)
    {
        var bytes = new List<byte>();
        var buffer = new byte[4096];
        int end;
        while ((end = IndexOf(bytes)) < 0)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) throw new IOException("closed");
            bytes.AddRange(buffer.AsSpan(0, read).ToArray());
        }
        var lines = Encoding.ASCII.GetString(bytes.ToArray(), 0, end).Split("\r\n");
        var headers = lines.Skip(1).Select(l => l.Split(':', 2))
            .ToDictionary(h => h[0].Trim().ToLowerInvariant(), h => h[1].Trim());
        var length = int.Parse(headers.GetValueOrDefault("content-length") ?? "0");
        while (bytes.Count < end + 4 + length)
        {
            var read = await stream.ReadAsync(buffer);
            if (read == 0) break;
            bytes.AddRange(buffer.AsSpan(0, read).ToArray());
        }
        var parts = lines[0].Split(' ');
        var target = parts[1].Split('?', 2);
        return new Request(parts[0], target[0], Parse(target.ElementAtOrDefault(1) ?? ""), headers,
            Encoding.UTF8.GetString(bytes.ToArray(), end + 4, Math.Max(0, bytes.Count - end - 4)));
    }

    static int IndexOf(List<byte> b)
    {
        for (var i = 0; i + 3 < b.Count; i++)
            if (b[i] == '\r' && b[i + 1] == '\n' && b[i + 2] == '\r' && b[i + 3] == '\n') return i;
        return -1;
    }
}

/// <summary>Secrets in memory, as the secret store keeps them: bytes by kind.</summary>
sealed class MemorySecrets : ISecretStore
{
    readonly ConcurrentDictionary<SecretKind, byte[]> _items = new();
    public byte[]? Read(SecretKind kind) => _items.GetValueOrDefault(kind);
    public void Write(SecretKind kind, byte[] value) => _items[kind] = value;
    public void Delete(SecretKind kind) => _items.TryRemove(kind, out _);
}

static class Wait
{
    /// <summary>Polls a condition that another thread makes true, for at most five seconds.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 250 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    /// <summary>A browser that follows the authorize address and its redirects, as a person approving would.</summary>
    public static Action<Uri> Browser(List<Task> visits) => uri =>
        visits.Add(Task.Run(async () => { using var http = new HttpClient(); try { await http.GetAsync(uri); } catch (HttpRequestException) { } }));
}
