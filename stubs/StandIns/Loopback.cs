// What the stand-ins share: a Kestrel app on 127.0.0.1 alone, at the port the command line gives
// (0 takes a free one, as tests do), options of the form `--name value`, the certificate for the
// HTTPS ones, and the `/control` requests through which a person changes a stand-in's state.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace StandIns;

public static class Loopback
{
    /// <summary>A web app listening on 127.0.0.1 only; with a certificate it speaks HTTPS.</summary>
    public static WebApplication Create(int port, X509Certificate2? certificate = null)
    {
        // The empty builder: no configuration files to read or watch, so it starts at once.
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Services.AddRouting();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            if (certificate is not null) listen.UseHttps(certificate);
        }));
        return builder.Build();
    }

    /// <summary>Runs the app until <paramref name="ct"/> fires, saying where it listens.</summary>
    public static async Task RunAsync(WebApplication app, string kind, CancellationToken ct)
    {
        await app.StartAsync(ct);
        Console.WriteLine($"{kind}: listening on {app.Address()}");
        // Ends on the token or on the host's own shutdown (SIGTERM), and stops the app.
        await app.WaitForShutdownAsync(ct);
    }

    /// <summary>Where a started app listens, with a trailing slash: http://127.0.0.1:40123/.</summary>
    public static Uri Address(this WebApplication app) => new(app.Urls.First().TrimEnd('/') + "/");

    /// <summary>The value after <paramref name="name"/> on the command line, or null.</summary>
    public static string? Option(string[] options, string name)
    {
        var i = Array.IndexOf(options, name);
        return i >= 0 && i + 1 < options.Length ? options[i + 1] : null;
    }

    /// <summary>The certificate that <c>--cert file.pem --key file.pem</c> name (stubs/report-cert.sh makes them).</summary>
    public static X509Certificate2? Certificate(string[] options) =>
        Option(options, "--cert") is { } cert ? X509Certificate2.CreateFromPemFile(cert, Option(options, "--key")) : null;

    /// <summary>A control switch: true/on/yes/1 or false/off/no/0; null when absent or neither.</summary>
    public static bool? Flag(this IQueryCollection query, string name) =>
        query[name].ToString().ToLowerInvariant() switch
        {
            "true" or "on" or "yes" or "1" => true,
            "false" or "off" or "no" or "0" => false,
            _ => null,
        };
}
