// Stands in for Microsoft's sign-in as MSAL meets it, with the authority on this port
// (https://127.0.0.1:<port>/organizations, any tenant in the path), and for the two Microsoft
// Graph reads GraphClient makes, under /v1.0/: the signed-in person's presence (me/presence:
// availability and activity) and their calendar view (me/calendarView between startDateTime and
// endDateTime, in UTC, paged by $top with @odata.nextLink).
//
// The sign-in: oauth2/v2.0/authorize answers, for MSAL's response_mode=form_post, a page holding a
// form that posts the code and the state to the loopback redirect, as the real sign-in's page does
// once a person approves (the xdg-open stand-in submits it); any other mode is sent back with them
// in the query. Scopes are granted as asked (presence first, then the calendar's on its consent).
// oauth2/v2.0/token redeems the code (PKCE, Grants.cs) or a refresh token, which rotates, and
// answers as the real one: the tokens, an unsigned id_token naming the person (--account) and
// client_info. The Graph reads take only the access tokens given out here and answer Graph's 401
// for any other. MSAL takes https authorities only: --cert/--key.
//
// Options: --client-id ID (else any), --account EMAIL, --token-ttl SECONDS (default 3599), --tokens
// FILE (the tokens kept there, so a later start still takes them), --cert file.pem --key file.pem.
// The person's side: POST /control?availability=Busy&activity=InACall (activity follows the
// availability unless given), and meetings as in Meetings.cs (meeting=<minutes>&start=&title=&show=).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace StandIns.Graph;

public static class GraphStandIn
{
    /// <summary>The person's directory ids: the tenant (tid, utid) and the user object (oid, uid).</summary>
    private const string TenantId = "5e7a0000-0000-4000-8000-00000000b21e", ObjectId = "00000000-0000-0000-0000-000000000001";

    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port, options), "graph", ct);

    public static WebApplication Build(int port, string[] options)
    {
        var grants = new Grants(TimeSpan.FromSeconds(int.Parse(Loopback.Option(options, "--token-ttl") ?? "3599")),
            Loopback.Option(options, "--client-id")).KeepIn(Loopback.Option(options, "--tokens"));
        var account = Loopback.Option(options, "--account") ?? "person@example.com";
        var presence = new string[] { "Available", "Available" };
        var meetings = new Meetings(now: false);
        var app = Loopback.Create(port, Loopback.Certificate(options));

        app.MapGet("/{tenant}/oauth2/v2.0/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            if (!grants.KnowsClient(q["client_id"]))
                return Results.BadRequest($"AADSTS700016: Application with identifier '{q["client_id"]}' was not found in the directory.");
            if (!Grants.IsLoopbackRedirect(q["redirect_uri"]))
                return Results.BadRequest("AADSTS50011: The redirect URI specified in the request does not match the redirect URIs configured for the application.");
            if (q["response_type"] != "code" || q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Results.BadRequest("AADSTS900144: The request body must contain the following parameter: 'code_challenge'.");
            var redirect = q["redirect_uri"].ToString();
            var code = grants.NewCode(q["client_id"]!, redirect, q["code_challenge"]!, q["scope"].ToString());
            Console.WriteLine($"graph: {account} approves {q["scope"]}");
            if (q["response_mode"] != "form_post")
                return Results.Redirect(QueryHelpers.AddQueryString(redirect, new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"] }));
            var page = new StringBuilder($"<!DOCTYPE html><html><head><title>Working...</title></head><body onload=\"document.forms[0].submit()\">")
                .Append($"<form method=\"post\" action=\"{WebUtility.HtmlEncode(redirect)}\">")
                .Append($"<input type=\"hidden\" name=\"code\" value=\"{WebUtility.HtmlEncode(code)}\" />")
                .Append($"<input type=\"hidden\" name=\"state\" value=\"{WebUtility.HtmlEncode(q["state"])}\" />")
                .Append("<noscript><p>Script is disabled. Click Submit to continue.</p><input type=\"submit\" value=\"Submit\" /></noscript></form></body></html>");
            return Results.Content(page.ToString(), "text/html; charset=utf-8");
        });

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!grants.KnowsClient(form["client_id"]))
                return TokenError(400, "unauthorized_client", 700016, $"Application with identifier '{form["client_id"]}' was not found in the directory.");
            string access, refresh, scope;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (grants.Redeem(form["code"], form["client_id"], form["redirect_uri"], form["code_verifier"]) is not { } granted)
                        return TokenError(400, "invalid_grant", 70000, "Provided grant is invalid or malformed.");
                    scope = granted;
                    (access, refresh) = grants.Issue("msgraph", scope);
                    Console.WriteLine($"graph: signed in as {account}");
                    break;
                case "refresh_token":
                    if (grants.Refresh("msgraph", form["refresh_token"], rotate: true) is not { } renewed)
                        return TokenError(400, "invalid_grant", 70000, "Provided grant is invalid or malformed.");
                    // The scopes asked for now, as a refresh token of a consenting person grants them.
                    (access, refresh, scope) = (renewed.Access, renewed.Refresh, form["scope"].ToString() is { Length: > 0 } asked ? asked : renewed.Scope);
                    break;
                default:
                    return TokenError(400, "unsupported_grant_type", 70003, "The app requested an unsupported grant type.");
            }
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var lifetime = (long)grants.AccessLifetime.TotalSeconds;
            var reply = new JsonObject
            {
                ["token_type"] = "Bearer", ["scope"] = Granted(scope), ["expires_in"] = lifetime, ["ext_expires_in"] = lifetime,
                ["access_token"] = access, ["refresh_token"] = refresh,
                ["id_token"] = Jwt(new JsonObject { ["alg"] = "none", ["typ"] = "JWT" }, new JsonObject
                {
                    ["aud"] = form["client_id"].ToString(), ["iss"] = $"https://{request.Host}/{TenantId}/v2.0",
                    ["iat"] = now, ["nbf"] = now, ["exp"] = now + lifetime,
                    ["name"] = "Stand-in person", ["oid"] = ObjectId, ["preferred_username"] = account,
                    ["sub"] = "standin-" + ObjectId, ["tid"] = TenantId, ["ver"] = "2.0",
                }),
                ["client_info"] = Base64Url(new JsonObject { ["uid"] = ObjectId, ["utid"] = TenantId }),
            };
            return Results.Text(reply.ToJsonString(), "application/json");
        });

        app.MapGet("/v1.0/me/presence", (HttpRequest request) =>
        {
            lock (presence)
                return Unauthorized(grants, request) ?? Results.Json(new { id = ObjectId, availability = presence[0], activity = presence[1] });
        });

        app.MapGet("/v1.0/me/calendarView", (HttpRequest request) =>
        {
            if (Unauthorized(grants, request) is { } refused) return refused;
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

    /// <summary>Graph's 401 for a request without an access token given out here, or with an expired one.</summary>
    private static IResult? Unauthorized(Grants grants, HttpRequest request) => grants.Check(request) switch
    {
        TokenCheck.Valid => null,
        var check => Results.Json(new
        {
            error = new
            {
                code = "InvalidAuthenticationToken",
                message = check switch
                {
                    TokenCheck.Missing => "Access token is empty.",
                    TokenCheck.Expired => "Lifetime validation failed, the token is expired.",
                    _ => "Access token validation failure. Invalid audience.",
                },
            },
        }, statusCode: 401),
    };

    /// <summary>
    /// The Graph scopes of what was asked, as the answer's scope names them: the sign-in's own
    /// (openid, profile, offline_access) are granted by the id_token and refresh token, and left
    /// out, so MSAL keeps the presence and calendar tokens apart instead of one replacing the other.
    /// </summary>
    private static string Granted(string asked) =>
        string.Join(' ', asked.Split(' ', StringSplitOptions.RemoveEmptyEntries).Except(["openid", "profile", "offline_access"]));

    /// <summary>The sign-in's error answer, with its AADSTS number as MSAL reads it.</summary>
    private static IResult TokenError(int status, string error, int number, string description) =>
        Results.Json(new { error, error_description = $"AADSTS{number}: {description}", error_codes = new[] { number } }, statusCode: status);

    /// <summary>An unsigned JWT (alg none): MSAL reads the id_token's claims without checking a signature.</summary>
    private static string Jwt(JsonObject header, JsonObject claims) =>
        Base64Url(header) + "." + Base64Url(claims) + ".";

    private static string Base64Url(JsonObject json) => WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(json.ToJsonString()));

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
