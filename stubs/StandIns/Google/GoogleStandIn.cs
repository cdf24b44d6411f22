// Stands in for Google's sign-in and Calendar as GoogleOAuthClient and GoogleCalendarClient use
// them, all on one port: the authorize page (/o/oauth2/v2/auth), which sends the browser straight
// back to the loopback redirect with a code, the state and the scope; /token (the code with its
// PKCE verifier, or a refresh token; invalid_grant otherwise); /revoke; and the primary
// calendar's events (/calendar/v3/calendars/primary/events) within timeMin and timeMax, paged by
// maxResults, with Google's 401 for a bad token.
//
// Options: --client-id ID (else any), --account EMAIL (the calendar's name), --token-ttl SECONDS,
// --tokens FILE (the tokens kept there, so a later start still takes them).
// The person's side: POST /control?meeting=<minutes>&start=&title=&show= (Meetings.cs), clear=true.
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace StandIns.Google;

public static class GoogleStandIn
{
    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port, options), "google", ct);

    public static WebApplication Build(int port, string[] options)
    {
        var grants = new Grants(TimeSpan.FromSeconds(int.Parse(Loopback.Option(options, "--token-ttl") ?? "3599")),
            Loopback.Option(options, "--client-id")).KeepIn(Loopback.Option(options, "--tokens"));
        var account = Loopback.Option(options, "--account") ?? "person@example.com";
        var meetings = new Meetings(now: false);
        var app = Loopback.Create(port);

        app.MapGet("/o/oauth2/v2/auth", (HttpRequest request) =>
        {
            var q = request.Query;
            if (!grants.KnowsClient(q["client_id"])) return Results.BadRequest("Error 401: invalid_client");
            if (!Grants.IsLoopbackRedirect(q["redirect_uri"])) return Results.BadRequest("Error 400: redirect_uri_mismatch");
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Results.BadRequest("Error 400: invalid_request");
            var scope = q["scope"].ToString();
            var code = grants.NewCode(q["client_id"]!, q["redirect_uri"]!, q["code_challenge"]!, scope);
            return Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"]!,
                new Dictionary<string, string?> { ["state"] = q["state"], ["code"] = code, ["scope"] = scope }));
        });

        app.MapPost("/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!grants.KnowsClient(form["client_id"])) return TokenError(401, "invalid_client");
            var reply = new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = (long)grants.AccessLifetime.TotalSeconds };
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (grants.Redeem(form["code"], form["client_id"], form["redirect_uri"], form["code_verifier"]) is not { } scope)
                        return TokenError(400, "invalid_grant");
                    var (access, refresh) = grants.Issue("ya29", scope);
                    (reply["access_token"], reply["refresh_token"], reply["scope"]) = (access, refresh, scope);
                    Console.WriteLine($"google: signed in as {account}");
                    break;
                case "refresh_token":
                    // Google keeps the refresh token and leaves it out of the reply.
                    if (grants.Refresh("ya29", form["refresh_token"], rotate: false) is not { } renewed) return TokenError(400, "invalid_grant");
                    (reply["access_token"], reply["scope"]) = (renewed.Access, renewed.Scope);
                    break;
                default:
                    return TokenError(400, "unsupported_grant_type");
            }
            return Results.Text(reply.ToJsonString(), "application/json");
        });

        app.MapPost("/revoke", async (HttpRequest request) =>
            grants.Revoke((await request.ReadFormAsync())["token"]) ? Results.Ok(new { }) : TokenError(400, "invalid_token"));

        app.MapGet("/calendar/v3/calendars/primary/events", (HttpRequest request) =>
        {
            if (grants.Check(request) != TokenCheck.Valid)
                return Results.Json(new JsonObject
                {
                    ["error"] = new JsonObject
                    {
                        ["code"] = 401, ["message"] = "Request had invalid authentication credentials.",
                        ["errors"] = new JsonArray(new JsonObject { ["reason"] = "authError", ["domain"] = "global" }),
                    },
                }, statusCode: 401);
            var q = request.Query;
            var list = meetings.Between(Time(q["timeMin"]), Time(q["timeMax"]));
            var skip = int.TryParse(q["pageToken"], out var s) ? s : 0;
            var take = int.TryParse(q["maxResults"], out var m) ? Math.Clamp(m, 1, 2500) : 250;
            var page = new JsonObject
            {
                ["kind"] = "calendar#events", ["summary"] = account, ["timeZone"] = "UTC",
                ["items"] = new JsonArray([.. list.Skip(skip).Take(take).Select(Event)]),
            };
            if (skip + take < list.Count) page["nextPageToken"] = (skip + take).ToString(CultureInfo.InvariantCulture);
            return Results.Text(page.ToJsonString(), "application/json");
        });

        app.MapPost("/control", (HttpRequest request) => meetings.Control(request.Query));
        return app;
    }

    private static IResult TokenError(int status, string error) =>
        Results.Json(new { error, error_description = error.Replace('_', ' ') }, statusCode: status);

    private static DateTimeOffset? Time(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;

    /// <summary>An event as the Calendar API lists it, the person its organizer.</summary>
    private static JsonNode Event(Meeting m)
    {
        var e = new JsonObject
        {
            ["kind"] = "calendar#event", ["id"] = m.Id, ["status"] = m.Show == "tentative" ? "tentative" : "confirmed",
            ["summary"] = m.Title,
            ["start"] = new JsonObject { ["dateTime"] = m.Start.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
            ["end"] = new JsonObject { ["dateTime"] = m.End.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
            ["eventType"] = m.Show == "oof" ? "outOfOffice" : "default",
            ["organizer"] = new JsonObject { ["self"] = true },
        };
        if (m.Show == "free") e["transparency"] = "transparent";
        return e;
    }
}
