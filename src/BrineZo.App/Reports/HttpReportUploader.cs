using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrineZo.App.Services;

namespace BrineZo.App.Reports;

/// <summary>
/// Uploads a report to the report service.
/// </summary>
/// <remarks>
/// The client sends and keeps no cookie, and follows no redirect.
/// </remarks>
public sealed partial class HttpReportUploader : IReportUploader
{
    public const int MaxAnswerBytes = 1024;

    /// <summary>The deadline used when the caller passes none.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(60);

    private readonly Uri _endpoint;
    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    /// <param name="endpoint">HTTPS only: the record is otherwise sent in the clear.</param>
    /// <param name="timeout">Defaults to <see cref="DefaultTimeout"/>.</param>
    public HttpReportUploader(Uri? endpoint = null, HttpMessageHandler? handler = null,
        TimeSpan? timeout = null)
    {
        _endpoint = endpoint ?? AppLinks.ReportService;
        // Checked in the constructor, so a plain-HTTP endpoint fails at construction time before
        // any report is written or sent.
        if (_endpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("Reports are sent over HTTPS only.", nameof(endpoint));
        }

        // NO REDIRECTS, NO COOKIES. The client itself has no timeout.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false })
        { Timeout = Timeout.InfiniteTimeSpan };
        // The per-upload deadline is applied from this field, because the client's own Timeout is
        // infinite.
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>Only the documented shape is accepted as an id, so a hostile body cannot make the
    /// Ready screen show arbitrary text.</summary>
    public static bool IsReportId(string? text) => text is not null && IdPattern().IsMatch(text);

    private static UploadResult Failed(string problem) => new(UploadOutcome.Failed, null, problem);

    /// <summary>
    /// An ID is "BM-" followed by eight characters from a Crockford-style base-32 alphabet, which
    /// leaves out I, L, O and U; \z refuses a trailing newline.
    /// </summary>
    [GeneratedRegex(@"^BM-[0-9A-HJKMNP-TV-Z]{8}\z")]
    private static partial Regex IdPattern();
}
