using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using BrineZo.Core.Calendar;

namespace BrineZo.Sources.Online.Google;

/// <summary>
/// Reads the events of the primary calendar inside a window, recurring ones expanded by Google,
/// and the calendar's name.
/// </summary>
public sealed class GoogleCalendarClient(HttpClient http, Uri? apiBase = null)
{
    /// <summary>A day of a crowded calendar is far below this; it only bounds a runaway page.</summary>
    private const int MaxBytes = 4 << 20;

    /// <summary>Guards against a server that keeps handing out page tokens.</summary>
    private const int MaxPages = 10;

    private readonly Uri _api = apiBase ?? new Uri("https://www.googleapis.com/");

    public async Task<GoogleCalendarRead> GetEventsAsync(string accessToken, DateTimeOffset from, DateTimeOffset to,
        IReadOnlyList<string> focusKeywords, CancellationToken ct)
    {
        var events = new List<CalendarEvent>();
        string name = "";
        string? page = null;
        for (var i = 0; i < MaxPages; i++)
        {
            var query = $"?timeMin={Uri.EscapeDataString(from.ToString("o", CultureInfo.InvariantCulture))}" +
                $"&timeMax={Uri.EscapeDataString(to.ToString("o", CultureInfo.InvariantCulture))}" +
                "&singleEvents=true&maxResults=250" + (page is null ? "" : "&pageToken=" + Uri.EscapeDataString(page));
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_api, "calendar/v3/calendars/primary/events" + query));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await http.SendAsync(request, ct);
            using var doc = await GoogleHttp.ReadJsonAsync(response, MaxBytes, GoogleHttp.ReadTimeout, ct, tokenEndpoint: false);
            var root = doc.RootElement;
            name = GoogleHttp.Text(root, "summary") ?? name;
            if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                events.AddRange(items.EnumerateArray().Select(e => Event(e, focusKeywords)).OfType<CalendarEvent>());
            }

            page = GoogleHttp.Text(root, "nextPageToken");
            if (page is null) break;
        }

        return new GoogleCalendarRead(events, name);
    }

    /// <summary>One item as a calendar event; an item without readable times is skipped.</summary>
    private static CalendarEvent? Event(JsonElement e, IReadOnlyList<string> focusKeywords)
    {
        if (Time(e, "start") is not { } start || Time(e, "end") is not { } end)
        {
            return null;
        }

        var type = GoogleHttp.Text(e, "eventType");
        var subject = GoogleHttp.Text(e, "summary");
        var self = e.TryGetProperty("attendees", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().FirstOrDefault(x => x.TryGetProperty("self", out var s) && s.ValueKind == JsonValueKind.True)
            : default;
        var organizer = e.TryGetProperty("organizer", out var o) && o.ValueKind == JsonValueKind.Object && o.TryGetProperty("self", out var os) && os.ValueKind == JsonValueKind.True;
        var response = organizer ? ResponseStatus.Organizer : GoogleHttp.Text(self, "responseStatus") switch
        {
            "accepted" => ResponseStatus.Accepted,
            "tentative" => ResponseStatus.TentativelyAccepted,
            "declined" => ResponseStatus.Declined,
            "needsAction" => ResponseStatus.NotResponded,
            _ => ResponseStatus.None,
        };
        var showAs = type switch
        {
            "outOfOffice" => ShowAs.OutOfOffice,
            "workingLocation" => ShowAs.WorkingElsewhere,
            _ when GoogleHttp.Text(e, "transparency") == "transparent" => ShowAs.Free,
            _ when response == ResponseStatus.TentativelyAccepted || GoogleHttp.Text(e, "status") == "tentative" => ShowAs.Tentative,
            _ => ShowAs.Busy,
        };
        return new CalendarEvent(start.At, end.At, showAs, subject, start.AllDay, response,
            type == "focusTime" || CalendarRules.MatchesFocusKeyword(subject, focusKeywords),
            GoogleHttp.Text(e, "status") == "cancelled");
    }

    /// <summary><c>dateTime</c> carries its offset; an all-day <c>date</c> is midnight here.</summary>
    private static (DateTimeOffset At, bool AllDay)? Time(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var t))
        {
            return null;
        }

        if (GoogleHttp.Text(t, "dateTime") is { } text
            && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at))
        {
            return (at, false);
        }

        if (GoogleHttp.Text(t, "date") is { } date
            && DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
        {
            return (new DateTimeOffset(day, TimeZoneInfo.Local.GetUtcOffset(day)), true);
        }

        return null;
    }
}
