// Stands in for a calendar's private ICS link, as CalendarLinkSource fetches it: GET
// /calendar.ics serves an iCalendar document with a meeting under way and one later, with an
// ETag and Last-Modified; If-None-Match (or, without it, If-Modified-Since) gets 304 until the
// calendar changes. Other paths are 404, as a wrong secret link is. The program takes https://
// links only, so give it the certificate: --cert file.pem --key file.pem (stubs/report-cert.sh).
//
// The person's side: POST /control?meeting=<minutes>&start=&title=&show= (Meetings.cs), clear=true.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Net.Http.Headers;

namespace StandIns.Ics;

public static class IcsStandIn
{
    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port, options), "ics", ct);

    public static WebApplication Build(int port, string[] options)
    {
        var meetings = new Meetings(now: true);
        var app = Loopback.Create(port, Loopback.Certificate(options));

        app.MapGet("/calendar.ics", (HttpContext context) =>
        {
            var changed = meetings.Changed;
            var body = Encoding.UTF8.GetBytes(Document(meetings.Between(), changed));
            var etag = "\"" + Convert.ToHexStringLower(SHA256.HashData(body)[..8]) + "\"";
            var headers = context.Response.GetTypedHeaders();
            headers.ETag = EntityTagHeaderValue.Parse(etag);
            headers.LastModified = changed;
            var request = context.Request.GetTypedHeaders();
            var unchanged = request.IfNoneMatch.Count > 0
                ? request.IfNoneMatch.Any(t => t.Tag == etag)
                : request.IfModifiedSince is { } since && changed.ToUnixTimeSeconds() <= since.ToUnixTimeSeconds();
            return unchanged ? Results.StatusCode(304) : Results.Bytes(body, "text/calendar; charset=utf-8");
        });

        app.MapPost("/control", (HttpRequest request) => meetings.Control(request.Query));
        return app;
    }

    private static string Document(IReadOnlyList<Meeting> list, DateTimeOffset stamp)
    {
        var ics = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//BrineZo stand-ins//ICS feed//EN\r\nX-WR-CALNAME:Stand-in calendar\r\n");
        foreach (var m in list)
        {
            ics.Append("BEGIN:VEVENT\r\n")
                .Append($"UID:{m.Id}@standin.invalid\r\nDTSTAMP:{Stamp(stamp)}\r\nDTSTART:{Stamp(m.Start)}\r\nDTEND:{Stamp(m.End)}\r\n")
                .Append($"SUMMARY:{m.Title.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,")}\r\n")
                .Append($"TRANSP:{(m.Show == "free" ? "TRANSPARENT" : "OPAQUE")}\r\nSTATUS:{(m.Show == "tentative" ? "TENTATIVE" : "CONFIRMED")}\r\n")
                .Append($"X-MICROSOFT-CDO-BUSYSTATUS:{m.Show.ToUpperInvariant()}\r\n")
                .Append("END:VEVENT\r\n");
        }
        return ics.Append("END:VCALENDAR\r\n").ToString();
    }

    private static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
}
