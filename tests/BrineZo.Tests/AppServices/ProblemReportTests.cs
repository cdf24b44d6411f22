using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BrineZo.App.Reports;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;

namespace BrineZo.Tests.AppServices;

/// <summary>A problem report built and redacted, then sent to an HTTPS listener on loopback.</summary>
public sealed class ProblemReportTests : IDisposable
{
    private const string Secret = "xoxp-secret-4711-token";
    private readonly string _dir = Directory.CreateTempSubdirectory("bm-report-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private async Task<ReportPackage> BuildAsync()
    {
        var logs = Directory.CreateDirectory(Path.Combine(_dir, "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "brinezo-20260101.log"), $"Slack answered for Acme Labs with {Secret}\n");
        var snapshot = new AppSnapshot(DateTimeOffset.UtcNow, new StatusEngine().Explain(DateTimeOffset.UtcNow), new AppSettings(),
            [], [new SourceState(SourceKind.Slack, SourceHealth.Ok, "Signed in as Acme Labs")], LevelLabels.Default,
            new LookSection(), new NightState(false, default, null, default), false);
        var builder = new ProblemReportBuilder(new ReportSources
        {
            Snapshot = () => snapshot,
            EngineTrace = () => [$"token={Secret}"],
            KnownSecrets = () => [Secret],
            LogFolder = logs,
            CrashFolder = Path.Combine(_dir, "crash"),
            VelopackLog = Path.Combine(_dir, "none.log"),
        });
        return await builder.BuildAsync(new ReportRequest("It flickers when Acme Labs calls", null, true));
    }

    [Fact]
    public async Task TheReportLeavesOutSecretsAndNamesAndIsTakenByTheService()
    {
        var package = await BuildAsync();

        using (var zip = new ZipArchive(new MemoryStream(package.Zip)))
        {
            Assert.Contains("logs/brinezo-20260101.log", zip.Entries.Select(e => e.FullName));
            foreach (var entry in zip.Entries)
            {
                var text = new StreamReader(entry.Open()).ReadToEnd();
                Assert.DoesNotContain(Secret, text);
                Assert.DoesNotContain("Acme Labs", text);
            }
        }

        await using var service = new ReportService("200 OK", """{"id":"BM-0123ABCD"}""");
        var result = await service.Uploader().SendAsync(package.Zip, CancellationToken.None);

        Assert.Equal(new UploadResult(UploadOutcome.Sent, "BM-0123ABCD"), result);
        Assert.Equal(package.Zip, await service.Received);
    }

    [Theory]
    [InlineData("200 OK", """{"id":"BM-0123ABCI"}""")]   // I is not in the id's alphabet
    [InlineData("200 OK", "BM-0123ABCD")]
    [InlineData("500 Internal Server Error", """{"id":"BM-0123ABCD"}""")]
    [InlineData("302 Found", "")]
    public async Task ABadAnswerFails(string status, string body)
    {
        await using var service = new ReportService(status, body);
        var result = await service.Uploader().SendAsync([1, 2, 3], CancellationToken.None);
        Assert.Equal((UploadOutcome.Failed, null), (result.Outcome, result.Id));
    }

    [Fact]
    public void PlainHttpIsRefused() =>
        Assert.Throws<ArgumentException>(() => new HttpReportUploader(new Uri("http://127.0.0.1:1/")));

    /// <summary>One HTTPS exchange on 127.0.0.1 with a certificate made for the test.</summary>
    private sealed class ReportService : IAsyncDisposable
    {
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private static readonly X509Certificate2 Certificate = Make();
        private readonly X509Certificate2 _certificate = Certificate;

        private static X509Certificate2 Make()
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var made = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        }

        public ReportService(string status, string body)
        {
            _listener.Start();
            Received = AnswerAsync(status, body);
        }

        public Task<byte[]> Received { get; }

        public HttpReportUploader Uploader() => new(
            new Uri($"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/reports"),
            new SocketsHttpHandler
            {
                AllowAutoRedirect = false,
                SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == _certificate.GetCertHashString() },
            },
            TimeSpan.FromSeconds(5));

        private async Task<byte[]> AnswerAsync(string status, string body)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            await using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(_certificate);
            var reader = new StreamReader(tls, Encoding.Latin1);
            var length = 0;
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
                if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line[15..]);
            var received = new char[length];
            await reader.ReadBlockAsync(received);
            var answer = Encoding.UTF8.GetBytes(body);
            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: application/json\r\nLocation: https://127.0.0.1/\r\nContent-Length: {answer.Length}\r\nConnection: close\r\n\r\n"));
            await tls.WriteAsync(answer);
            return Encoding.Latin1.GetBytes(received);
        }

        public async ValueTask DisposeAsync()
        {
            _listener.Stop();
            try { await Received; } catch (Exception) { }
        }
    }
}
