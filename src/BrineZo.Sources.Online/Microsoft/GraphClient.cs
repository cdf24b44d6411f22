using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using BrineZo.Core.Calendar;

namespace BrineZo.Sources.Online.Microsoft;

/// <summary>
/// The two Microsoft Graph reads BrineZo makes: the signed-in person's presence and their calendar
/// view around now. Every failure is a <see cref="GraphException"/>.
/// </summary>
public sealed class GraphClient(HttpClient http, Uri? apiBase = null)
{
    /// <summary>Bounds a runaway reply; a day of calendar is far below it.</summary>
    private const int MaxBytes = 4 << 20;

    /// <summary>Guards against a server that keeps handing out next links.</summary>
    private const int MaxPages = 10;

    private readonly Uri _api = apiBase ?? new Uri("https://graph.microsoft.com/v1.0/");

    public async Task<GraphPresence> GetPresenceAsync(string accessToken, CancellationToken ct)
    {
        using var doc = await GetAsync(new Uri(_api, "me/presence"), accessToken, ct);
        return new GraphPresence(Text(doc.RootElement, "availability") ?? "PresenceUnknown",
            Text(doc.RootElement, "activity") ?? "PresenceUnknown");
    }

    /// <summary>
    /// Occurrences of recurring meetings come expanded; times are asked for in UTC so each one
    /// reads without a time zone table.
    /// </summary>
    public async Task<IReadOnlyList<CalendarEvent>> GetCalendarViewAsync(string accessToken, DateTimeOffset from,
        DateTimeOffset to, IReadOnlyList<string> focusKeywords, CancellationToken ct)
    {
        var events = new List<CalendarEvent>();
        Uri? next = new(_api, "me/calendarView" +
            $"?startDateTime={Uri.EscapeDataString(from.UtcDateTime.ToString("o", CultureInfo.InvariantCulture))}" +
            $"&endDateTime={Uri.EscapeDataString(to.UtcDateTime.ToString("o", CultureInfo.InvariantCulture))}&$top=100");
        for (var page = 0; page < MaxPages && next is not null; page++)
        {
            using var doc = await GetAsync(next, accessToken, ct);
            if (doc.RootElement.TryGetProperty("value", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                events.AddRange(items.EnumerateArray().Select(e => Event(e, focusKeywords)).OfType<CalendarEvent>());
            }

            next = Text(doc.RootElement, "@odata.nextLink") is { } link ? new Uri(link) : null;
        }

        return events;
    }

    private async Task<JsonDocument> GetAsync(Uri uri, string accessToken, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        var body = await ReadLimitedAsync(response, ct);
        if (!response.IsSuccessStatusCode)
        {
            // Graph's own code names the failure; only a plain word is kept, so logs echo no text.
            string? code = null;
            try
            {
                using var error = JsonDocument.Parse(body);
                code = error.RootElement.TryGetProperty("error", out var e) ? Text(e, "code") : null;
            }
            catch (JsonException)
            {
            }

            throw new GraphException(response.StatusCode,
                code is { Length: <= 64 } && code.All(char.IsAsciiLetterOrDigit) ? code : $"http_{(int)response.StatusCode}",
                response.Headers.RetryAfter?.Delta);
        }

        try
        {
            var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object) return doc;
            doc.Dispose();
        }
        catch (JsonException)
        {
        }

        throw new GraphException(response.StatusCode, "not_json");
    }

    /// <summary>The body as text, refused past <see cref="MaxBytes"/> whatever Content-Length claims.</summary>
    private static async Task<string> ReadLimitedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            if (buffer.Length + read > MaxBytes) throw new GraphException(response.StatusCode, "too_large");
            buffer.Write(chunk, 0, read);
        }

        return System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
    }

    private static CalendarEvent? Event(JsonElement e, IReadOnlyList<string> focusKeywords)
    {
        if (Time(e, "start") is not { } start || Time(e, "end") is not { } end)
        {
            return null;
        }

        var subject = Text(e, "subject");
        var categories = e.TryGetProperty("categories", out var c) && c.ValueKind == JsonValueKind.Array
            ? c.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null).ToList()
            : [];
        var response = e.TryGetProperty("responseStatus", out var r) ? Text(r, "response") : null;
        return new CalendarEvent(start, end,
            Text(e, "showAs") switch
            {
                "free" => ShowAs.Free,
                "tentative" => ShowAs.Tentative,
                "busy" => ShowAs.Busy,
                "oof" => ShowAs.OutOfOffice,
                "workingElsewhere" => ShowAs.WorkingElsewhere,
                _ => ShowAs.Unknown,
            },
            subject,
            e.TryGetProperty("isAllDay", out var a) && a.ValueKind == JsonValueKind.True,
            response switch
            {
                "organizer" => ResponseStatus.Organizer,
                "accepted" => ResponseStatus.Accepted,
                "tentativelyAccepted" => ResponseStatus.TentativelyAccepted,
                "declined" => ResponseStatus.Declined,
                "notResponded" => ResponseStatus.NotResponded,
                _ => ResponseStatus.None,
            },
            // Outlook's focus time comes as a category; a subject can name it too.
            categories.Any(k => CalendarRules.MatchesFocusKeyword(k, focusKeywords))
                || CalendarRules.MatchesFocusKeyword(subject, focusKeywords),
            e.TryGetProperty("isCancelled", out var x) && x.ValueKind == JsonValueKind.True);
    }

    /// <summary>A <c>dateTimeTimeZone</c> in UTC, as the Prefer header asked.</summary>
    private static DateTimeOffset? Time(JsonElement e, string name) =>
        e.TryGetProperty(name, out var t) && Text(t, "dateTime") is { } text
        && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)
            ? new DateTimeOffset(at, TimeSpan.Zero)
            : null;

    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
