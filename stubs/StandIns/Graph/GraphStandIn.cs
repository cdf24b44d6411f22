// Stands in for the two Microsoft Graph reads GraphClient makes, under /v1.0/: the signed-in
// person's presence (me/presence: availability and activity) and their calendar view
// (me/calendarView between startDateTime and endDateTime, in UTC, paged by $top with
// @odata.nextLink). Graph's tokens come from MSAL's sign-in, which has no stand-in (README), so
// any bearer token is taken; none gets Graph's 401.
//
// The person's side: POST /control?availability=Busy&activity=InACall (activity follows the
// availability unless given), and meetings as in Meetings.cs (meeting=<minutes>&start=&title=&show=).
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIns.Graph;

public static class GraphStandIn
{
    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port), "graph", ct);

    public static WebApplication Build(int port)
    {
        var presence = new string[] { "Available", "Available" };
        var meetings = new Meetings(now: false);
        var app = Loopback.Create(port);

        app.MapGet("/v1.0/me/presence", (HttpRequest request) =>
        {
            lock (presence)
                return Unauthorized(request) ?? Results.Json(new { id = "00000000-0000-0000-0000-000000000001", availability = presence[0], activity = presence[1] });
        });

        app.MapGet("/v1.0/me/calendarView", (HttpRequest request) =>
        {
            if (Unauthorized(request) is { } refused) return refused;
            var q = request.Query;
            if (Time(q["startDateTime"]) is not { } from || Time(q["endDateTime"]) is not { } to)
                return Results.Json(new { error = new { code = "ErrorInvalidParameter", message = "startDateTime and endDateTime are required." } }, statusCode: 400);
            var list = meetings.Between(from, to);
            var skip = int.TryParse(q["$skip"], out var s) ? s : 0;
            var top = int.TryParse(q["$top"], out var t) ? Math.Clamp(t, 1, 1000) : 10;
            var page = new JsonObject { ["value"] = new JsonArray([.. list.Skip(skip).Take(top).Select(Event)]) };
            if (skip + top < list.Count)
                page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}?startDateTime={Uri.EscapeDataString(q["startDateTime"]!)}" +
                    $"&endDateTime={Uri.EscapeDataString(q["endDateTime"]!)}&$top={top}&$skip={skip + top}";
            return Results.Text(page.ToJsonString(), "application/json");
        });

        app.MapPost("/control", (HttpRequest request) =>
        {
            var q = request.Query;
            if (q["availability"].ToString() is { Length: > 0 } availability)
                lock (presence)
                {
                    presence[0] = availability;
                    presence[1] = q["activity"].ToString() is { Length: > 0 } activity ? activity : availability;
                    Console.WriteLine($"graph: presence {presence[0]} / {presence[1]}");
                }
            return meetings.Control(q);
        });
        return app;
    }

    private static IResult? Unauthorized(HttpRequest request) =>
        request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal) ? null
            : Results.Json(new { error = new { code = "InvalidAuthenticationToken", message = "Access token is empty." } }, statusCode: 401);

    private static DateTimeOffset? Time(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    /// <summary>An event in the calendar view, times in UTC as Graph gives them for <c>outlook.timezone="UTC"</c>.</summary>
    private static JsonNode Event(Meeting m) => new JsonObject
    {
        ["id"] = m.Id, ["subject"] = m.Title, ["isAllDay"] = false, ["isCancelled"] = false,
        ["showAs"] = m.Show switch { "free" => "free", "tentative" => "tentative", "oof" => "oof", _ => "busy" },
        ["responseStatus"] = new JsonObject { ["response"] = "organizer" },
        ["categories"] = new JsonArray(),
        ["start"] = new JsonObject { ["dateTime"] = m.Start.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" },
        ["end"] = new JsonObject { ["dateTime"] = m.End.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture), ["timeZone"] = "UTC" },
    };
}
