// Stands in for Slack's sign-in and the Web API calls SlackClient makes: the authorize page
// (/oauth/v2/authorize), which sends the browser straight back to the app's loopback redirect
// with a code and the state; /api/oauth.v2.access, exchanging the code (PKCE, no secret) or a
// refresh token for a rotating user token; /api/users.profile.get (the huddle) and /api/dnd.info
// (Do Not Disturb and snooze), with Slack's errors for a missing, unknown or expired token.
//
// Options: --client-id ID (else any), --team NAME, --token-ttl SECONDS (default 43200), --tokens FILE
// (the tokens kept there, so a later start still takes them).
// The person's side: POST /control?huddle=on&dnd=<minutes>|off&snooze=<minutes>|off.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace StandIns.Slack;

public static class SlackStandIn
{
    public static Task RunAsync(int port, string[] options, CancellationToken ct) =>
        Loopback.RunAsync(Build(port, options), "slack", ct);

    public static WebApplication Build(int port, string[] options)
    {
        var grants = new Grants(TimeSpan.FromSeconds(int.Parse(Loopback.Option(options, "--token-ttl") ?? "43200")),
            Loopback.Option(options, "--client-id")).KeepIn(Loopback.Option(options, "--tokens"));
        var team = Loopback.Option(options, "--team") ?? "Stand-in workspace";
        var state = new SlackState();
        var app = Loopback.Create(port);

        app.MapGet("/oauth/v2/authorize", (HttpRequest request) =>
        {
            var q = request.Query;
            if (!grants.KnowsClient(q["client_id"])) return Results.BadRequest("Invalid client_id parameter");
            if (!Grants.IsLoopbackRedirect(q["redirect_uri"])) return Results.BadRequest("redirect_uri did not match any configured URIs");
            if (q["code_challenge_method"] != "S256" || string.IsNullOrEmpty(q["code_challenge"]))
                return Results.BadRequest("code_challenge with code_challenge_method=S256 is required");
            var code = grants.NewCode(q["client_id"]!, q["redirect_uri"]!, q["code_challenge"]!, q["user_scope"].ToString());
            return Results.Redirect(QueryHelpers.AddQueryString(q["redirect_uri"]!,
                new Dictionary<string, string?> { ["code"] = code, ["state"] = q["state"] }));
        });

        app.MapPost("/api/oauth.v2.access", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (!grants.KnowsClient(form["client_id"])) return Error("invalid_client_id");
            string access, refresh, scope;
            if (form["grant_type"] == "refresh_token")
            {
                if (grants.Refresh("xoxe.xoxp", form["refresh_token"], rotate: true) is not { } renewed) return Error("invalid_refresh_token");
                (access, refresh, scope) = renewed;
            }
            else
            {
                if (grants.Redeem(form["code"], form["client_id"], form["redirect_uri"], form["code_verifier"]) is not { } granted)
                    return Error("invalid_code");
                scope = granted;
                (access, refresh) = grants.Issue("xoxe.xoxp", scope);
                Console.WriteLine($"slack: signed in to {team}");
            }
            return Ok(new JsonObject
            {
                ["authed_user"] = new JsonObject
                {
                    ["id"] = "U0STANDIN", ["scope"] = scope, ["token_type"] = "user",
                    ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = (long)grants.AccessLifetime.TotalSeconds,
                },
                ["team"] = new JsonObject { ["id"] = "T0STANDIN", ["name"] = team },
            });
        });

        app.MapGet("/api/users.profile.get", (HttpRequest request) => Authorized(grants, request) ?? Ok(new JsonObject
        {
            ["profile"] = new JsonObject { ["real_name"] = "Stand-in person", ["huddle_state"] = state.Huddle ? "in_a_huddle" : "default_unset" },
        }));

        app.MapGet("/api/dnd.info", (HttpRequest request) => Authorized(grants, request) ?? Ok(state.Dnd()));

        app.MapPost("/control", (HttpRequest request) => Results.Text(state.Control(request.Query).ToJsonString(), "application/json"));
        return app;
    }

    /// <summary>Slack answers 200 with ok false and the reason.</summary>
    private static IResult Error(string error) => Ok(new JsonObject { ["ok"] = false, ["error"] = error });

    private static IResult Ok(JsonObject body)
    {
        body["ok"] ??= true;
        return Results.Text(body.ToJsonString(), "application/json");
    }

    private static IResult? Authorized(Grants grants, HttpRequest request) => grants.Check(request) switch
    {
        TokenCheck.Missing => Error("not_authed"),
        TokenCheck.Unknown => Error("invalid_auth"),
        TokenCheck.Expired => Error("token_expired"),
        _ => null,
    };

    private sealed class SlackState
    {
        private readonly object _lock = new();
        private bool _huddle;
        private (long Start, long End)? _dnd;
        private long? _snoozeEnd;

        public bool Huddle { get { lock (_lock) return _huddle; } }

        /// <summary>dnd.info's fields: the scheduled window and the snooze with its end.</summary>
        public JsonObject Dnd()
        {
            lock (_lock)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                var snoozing = _snoozeEnd > now;
                var dnd = new JsonObject
                {
                    ["dnd_enabled"] = _dnd is not null,
                    ["next_dnd_start_ts"] = _dnd?.Start ?? 1,
                    ["next_dnd_end_ts"] = _dnd?.End ?? 1,
                    ["snooze_enabled"] = snoozing,
                };
                if (snoozing)
                {
                    dnd["snooze_endtime"] = _snoozeEnd;
                    dnd["snooze_remaining"] = _snoozeEnd - now;
                }
                return dnd;
            }
        }

        public JsonObject Control(IQueryCollection query)
        {
            lock (_lock)
            {
                var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                _huddle = query.Flag("huddle") ?? _huddle;
                if (query.Flag("dnd") == false) _dnd = null;
                else if (long.TryParse(query["dnd"], out var dnd)) _dnd = (now, now + dnd * 60);
                if (query.Flag("snooze") == false) _snoozeEnd = null;
                else if (long.TryParse(query["snooze"], out var snooze)) _snoozeEnd = now + snooze * 60;
            }
            var state = Dnd();
            state["huddle"] = Huddle;
            Console.WriteLine($"slack: {state.ToJsonString()}");
            return state;
        }
    }
}
