// Stands in for the problem-report service HttpReportUploader sends to: HTTPS on loopback (the
// certificate from stubs/report-cert.sh, --cert file.pem --key file.pem), POST /v1/reports with
// the report zip as application/zip, at most 5 MB. A zip that opens is kept in the folder --dir
// (default: brinezo-reports in the temp folder) under its new id and answered with {"id":"BM-…"}:
// BM- and eight characters of the base-32 alphabet without I, L, O and U.
using System.IO.Compression;
using System.Security.Cryptography;

namespace StandIns.Report;

public static class ReportStandIn
{
    public const int MaxBytes = 5 * 1024 * 1024;

    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port, options), "report", ct);

    public static WebApplication Build(int port, string[] options, System.Security.Cryptography.X509Certificates.X509Certificate2? certificate = null)
    {
        var dir = Loopback.Option(options, "--dir") ?? Path.Combine(Path.GetTempPath(), "brinezo-reports");
        var app = Loopback.Create(port, certificate ?? Loopback.Certificate(options)
            ?? throw new ArgumentException("the report service speaks HTTPS only: --cert file.pem --key file.pem"));

        app.MapPost("/v1/reports", async (HttpRequest request) =>
        {
            if (request.ContentType != "application/zip") return Results.StatusCode(415);
            using var body = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await request.Body.ReadAsync(chunk)) > 0)
            {
                if (body.Length + read > MaxBytes) return Results.StatusCode(413);
                body.Write(chunk, 0, read);
            }
            try { using var zip = new ZipArchive(body, ZipArchiveMode.Read, leaveOpen: true); _ = zip.Entries.Count; }
            catch (InvalidDataException) { return Results.BadRequest(new { error = "not_a_zip" }); }

            var id = "BM-" + string.Concat(Enumerable.Range(0, 8).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]));
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, id + ".zip");
            await File.WriteAllBytesAsync(path, body.ToArray());
            Console.WriteLine($"report: {id} ({body.Length} bytes) kept as {path}");
            return Results.Json(new { id }, statusCode: 201);
        });
        return app;
    }
}
