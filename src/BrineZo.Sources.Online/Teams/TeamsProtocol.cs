using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Sources.Online.Teams;

/// <summary>
/// The local WebSocket API of the Teams desktop client, which listens on ws://127.0.0.1:8124 by default.
/// A token, when one is known, is passed in the connection query.
/// </summary>
public static class TeamsProtocol
{
    public const int DefaultPort = 8124;

    public const string ProtocolVersion = "2.0.0";

    public static Uri ConnectUri(string token, string appVersion, int port = DefaultPort, string host = "127.0.0.1")
    {
        var query = new List<string>();
        // The token is left out entirely when empty, so an unpaired client sees no token parameter
        // at all.
        if (!string.IsNullOrEmpty(token)) query.Add("token=" + Uri.EscapeDataString(token));
        query.Add("protocol-version=" + ProtocolVersion);
        query.Add("manufacturer=" + Uri.EscapeDataString("BrineZo"));
        query.Add("device=" + Uri.EscapeDataString("BrineZo"));
        query.Add("app=" + Uri.EscapeDataString("BrineZo"));
        query.Add("app-version=" + Uri.EscapeDataString(appVersion));
        // The joined pairs give a query such as
        // "protocol-version=2.0.0&manufacturer=BrineZo&…", with the token first when present.
        return new Uri($"ws://{host}:{port}?{string.Join('&', query)}");
    }

    /// <summary>Asks the client for the current state.</summary>
    public static string QueryState(int requestId) =>
        new JsonObject { ["action"] = "query-state", ["parameters"] = new JsonObject(), ["requestId"] = requestId }.ToJsonString();

    /// <summary>Reads one frame. Malformed frames come back as null rather than throwing.</summary>
    public static TeamsMessage? Parse(string text)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException) { return null; }
        if (node is not JsonObject o) return null;

        // State stays null for frames without a meeting update, such as token refreshes or replies
        // to a query.
        TeamsMeetingState? state = null;
        if (o["meetingUpdate"] is JsonObject update)
        {
            var meeting = update["meetingState"] as JsonObject;
            var permissions = update["meetingPermissions"] as JsonObject;
            state = new TeamsMeetingState(Flag(meeting, "isInMeeting"), Flag(meeting, "isVideoOn"),
                Flag(meeting, "isSharing"), Flag(meeting, "isMuted"), Flag(permissions, "canPair"));
        }

        // A request id that is missing or not an integer comes back as null.
        return new TeamsMessage(state, Text(o, "tokenRefresh"), Text(o, "errorMsg"),
            (o["requestId"] as JsonValue)?.TryGetValue<int>(out var id) == true ? id : null, Text(o, "response"));
    }

    /// <summary>
    /// The states worth a colour. When not paired, a client that offers pairing also counts as in a meeting.
    /// </summary>
    public static IReadOnlyCollection<string> Signals(TeamsMeetingState state, bool paired)
    {
        var result = new List<string>();
        // An unpaired client that offers pairing still shows as in a meeting, so the light signals
        // even before a token exists.
        if (state.InMeeting || (!paired && state.CanPair)) result.Add("InMeeting");
        if (state.Sharing) result.Add("Sharing");
        if (state.VideoOn) result.Add("CameraOn");
        return result;
    }

    /// <summary>Whether the client reported that its API is disabled.</summary>
    public static bool IsApiDisabled(string error) =>
        error.Contains("disabled", StringComparison.OrdinalIgnoreCase) ||
        error.Contains("not enabled", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing object, missing field or non-boolean value all read as false, so a partial update
    /// never throws.
    /// </summary>
    private static bool Flag(JsonObject? o, string name) => (o?[name] as JsonValue)?.TryGetValue<bool>(out var v) == true && v;

    private static string? Text(JsonObject o, string name)
    {
        JsonValue? value = o[name] as JsonValue;
        // Empty strings become null, so callers only need a null check.
        return value?.TryGetValue<string>(out var text) == true && !string.IsNullOrEmpty(text) ? text : null;
    }
}
