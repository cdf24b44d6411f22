/*
 * Tracks the status of coding-agent sessions through small JSON state files. Hook payloads are
 * read by ReadHookInput, and their event names are mapped to an AgentEvent by ClaudeEvent or
 * CodexEvent. Next folds each event into the previous StateFile to produce the new one. Serialize
 * and Parse write and strictly read the state JSON. FileName, LockName and TempName build
 * per-session names, and IsHelperFileName recognizes exactly those shapes when scanning a folder.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrineZo.Core.Agents;

public static class AgentProtocol
{
    public const string Marker = "--from-brinezo";
    public const string HelperFileName = "bm-agent.exe";
    public const string FolderName = "agents";
    public const string LogFileName = "bm-agent.log";
    public const int MaxIdLength = 64;
    public const int MaxToolLength = 32;
    /// <summary>
    /// Parse rejects any state file longer than this many bytes.
    /// </summary>
    public const int MaxFileBytes = 4096;
    public const int MaxHookInputBytes = 65536;
    /// <summary>
    /// Caps the open and waitFor lists in Next and Parse. CleanSession also uses it as a byte
    /// count, so the hash prefix is 16 bytes, or 32 hex characters.
    /// </summary>
    public const int MaxCalls = 16;
    /// <summary>
    /// A wildcard in waitFor meaning the user is needed without a specific call. Any ToolEnd clears
    /// it, and Parse accepts it only in waitFor.
    /// </summary>
    public const string AnyCall = "*";
    public const string ClaudeTool = "claude";
    public const string CodexTool = "codex";
    public const string DefaultSession = "default";

    public static readonly TimeSpan FutureSlack = TimeSpan.FromSeconds(5);
    public static IReadOnlyList<string> ClaudeEvents { get; } =
        ["SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse", "PostToolUseFailure", "PermissionRequest", "Notification", "Stop", "SessionEnd"];
    public static IReadOnlyList<string> CodexEvents { get; } =
        ["SessionStart", "UserPromptSubmit", "PreToolUse", "PostToolUse", "PermissionRequest", "Stop", "Interrupt", "SessionEnd"];

    /// <summary>
    /// Any value without its own arm, including Idle, is written as "idle".
    /// </summary>
    public static string StateName(AgentState state) => state switch
    {
        AgentState.Working => "working", AgentState.Waiting => "waiting",
        AgentState.Finished => "finished", AgentState.End => "end", _ => "idle",
    };

    /// <summary>
    /// Matching is case-sensitive, and null or unknown text gives null.
    /// </summary>
    public static AgentState? ParseState(string? text) => text switch
    {
        "idle" => AgentState.Idle, "working" => AgentState.Working, "waiting" => AgentState.Waiting,
        "finished" => AgentState.Finished, "end" => AgentState.End, _ => null,
    };

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits, '-', '.' or '_' that do not start with a dot. Lock
    /// and temp names do start with a dot, so they can never equal a JSON state name. For example,
    /// ".x" and "con.log" are rejected, and "a.b_1" is accepted.
    /// </summary>
    public static bool IsCleanId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength || id[0] == '.') return false;
        foreach (var c in id)
            if (!char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_') return false;
        return !IsReservedName(id);
    }

    public static string? CleanTool(string? tool)
    {
        // A null tool reaches IsCleanId as null and fails its empty check, so the result is null.
        // " Claude " becomes "claude". The result must also be at most 32 characters.
        var clean = tool?.Trim().ToLowerInvariant();
        return IsCleanId(clean!) && clean!.Length <= MaxToolLength ? clean : null;
    }
    /// <summary>
    /// Clean ids pass through unchanged. Any other non-empty session becomes "h" plus the first 16
    /// SHA-256 bytes in lowercase hex, which is 33 characters and passes IsCleanId.
    /// </summary>
    public static string? CleanSession(string? session) =>
        string.IsNullOrEmpty(session) ? null :
        IsCleanId(session) ? session :
        "h" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(session!)), 0, MaxCalls);
    public static string FileName(string tool, string session) => $"{tool}-{session}.json";
    public static string LockName(string tool, string session) => $".{tool}-{session}.lock";
    public static string TempName(string tool, string session, int processId, string unique) =>
        $".{tool}-{session}.{processId}.{unique}.tmp";
    /// <summary>
    /// For example, ".claude-abc.1234.9f3a.tmp" gives the stem "claude-abc.1234.9f3a". Dropping the
    /// last two dot parts, the process id and the hex unique, leaves "claude-abc". The stem splits
    /// at its first '-', so session ids may contain dots and dashes, but a tool containing '-'
    /// never matches. The tool must already be lowercase, because CleanTool must return it
    /// unchanged.
    /// </summary>
    public static bool IsHelperFileName(string name)
    {
        var tempFile = name.StartsWith('.') && name.EndsWith(".tmp", StringComparison.Ordinal);
        var lockFile = name.StartsWith('.') && name.EndsWith(".lock", StringComparison.Ordinal);
        string? stem = tempFile ? name[1..^4] : lockFile ? name[1..^5] :
            name.EndsWith(".json", StringComparison.Ordinal) ? name[..^5] : null;
        if (stem is null) return false;
        if (tempFile)
        {
            // The session may contain dots, so only the last two parts are treated as the process
            // id and unique value.
            var parts = stem.Split('.');
            if (parts.Length < 3 || !parts[^2].All(char.IsAsciiDigit) ||
                !parts[^1].All(char.IsAsciiHexDigit) || parts[^1].Length == 0) return false;
            stem = string.Join('.', parts[..^2]);
        }
        var split = stem.IndexOf('-');
        if (split <= 0) return false;
        var tool = stem[..split];
        return CleanTool(tool) == tool && IsCleanId(stem[(split + 1)..]);
    }
    /// <summary>
    /// Device names are reserved whatever the extension, so only the part before the first dot is
    /// checked. For example, "nul.txt" and "COM1.x" are both treated as reserved.
    /// </summary>
    private static bool IsReservedName(string id)
    {
        var first = id.Split('.')[0].ToUpperInvariant();
        if (first is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") return true;
        return first.Length == 4 && (first.StartsWith("COM", StringComparison.Ordinal) || first.StartsWith("LPT", StringComparison.Ordinal)) &&
            (char.IsAsciiDigit(first[3]) || first[3] is '\u00B2' or '\u00B3' or '\u00B9');
    }
    /// <summary>
    /// Notification events depend on the notification type, and an unknown type gives null, as does
    /// an unknown event name. PermissionDenied is folded into ToolEnd, so it releases that call
    /// like a finished tool.
    /// </summary>
    public static AgentEvent? ClaudeEvent(string hookEvent, string? notificationType) => hookEvent switch
    {
        "SessionStart" => AgentEvent.Start, "UserPromptSubmit" => AgentEvent.Prompt,
        "PreToolUse" => AgentEvent.ToolStart, "PostToolUse" or "PostToolUseFailure" => AgentEvent.ToolEnd,
        "PermissionDenied" => AgentEvent.ToolEnd, "PermissionRequest" => AgentEvent.NeedsUser, "Notification" => notificationType switch {
            "permission_prompt" or "agent_needs_input" or "elicitation_dialog" or "elicitation_url_dialog" => AgentEvent.NeedsUser,
            "elicitation_complete" or "elicitation_response" => AgentEvent.Answered, "idle_prompt" => AgentEvent.Finished, _ => null,
        },
        "Stop" => AgentEvent.Finished, "SessionEnd" => AgentEvent.End, _ => null,
    };
    /// <summary>
    /// Interrupt maps to Interrupted, which Next turns into Idle with both lists cleared.
    /// </summary>
    public static AgentEvent? CodexEvent(string hookEvent) => hookEvent switch
    {
        "SessionStart" => AgentEvent.Start, "UserPromptSubmit" => AgentEvent.Prompt,
        "PreToolUse" => AgentEvent.ToolStart, "PostToolUse" => AgentEvent.ToolEnd,
        "PermissionRequest" => AgentEvent.NeedsUser, "Stop" => AgentEvent.Finished,
        "Interrupt" => AgentEvent.Interrupted, "SessionEnd" => AgentEvent.End, _ => null,
    };
    public static bool IsContainerTool(string? toolName) => toolName is "Task" or "Agent";

    /// <summary>
    /// Computes the next state from the previous file and one event, never mutating the previous
    /// file. Open holds running tool call ids, and WaitFor holds ids, or the wildcard, that block
    /// on the user. Any non-empty WaitFor turns Working into Waiting.
    /// </summary>
    public static StateFile Next(StateFile? previous, string tool, string session, AgentEvent e,
        string? callId, string? source, DateTimeOffset now, string? toolName = null)
    {
        // The 'or' belongs to the pattern, so this means a container tool and a ToolStart or
        // ToolEnd. Task and Agent calls are therefore never added to or removed from Open by id.
        callId = IsContainerTool(toolName) && e is AgentEvent.ToolEnd or AgentEvent.ToolStart ? null : callId;
        var open = previous?.Open ?? [];
        var waiting = previous?.WaitFor ?? [];
        AgentState Busy(IReadOnlyList<string> x) => x.Count > 0 ? AgentState.Waiting : AgentState.Working;
        StateFile S(AgentState state, IReadOnlyList<string> o, IReadOnlyList<string> w) =>
            new(tool, session, state, now, o, w);
        switch (e)
        {
            case AgentEvent.Start:
                // A start with source "compact" keeps the previous lists and state and only
                // refreshes the time, unless the session had ended. Every other start resets to
                // Idle.
                if (source == "compact" && previous is { State: not AgentState.End }) return previous with { At = now };
                return S(AgentState.Idle, [], []);
            case AgentEvent.Prompt: return S(AgentState.Working, [], []);
            case AgentEvent.ToolStart:
                // A repeated or missing call id leaves Open as is. Otherwise the id is appended
                // and Cap keeps the newest 16.
                IReadOnlyList<string> nextTool = callId is null || open.Contains(callId) ? open : Cap([..open, callId]);
                return S(Busy(waiting), nextTool, waiting);
            case AgentEvent.ToolEnd:
                // Ending call "t1" with Open ["t1","t2"] and WaitFor ["*","t1","t2"] leaves Open
                // ["t2"] and WaitFor ["t2"], so the state is still Waiting. A null call id removes
                // nothing from Open but still clears the wildcard.
                var resolvedTool = callId is null ? open : [.. open.Where(id => id != callId)];
                var remaining = waiting.Where(id => id != AnyCall && id != callId).ToList();
                return S(Busy(remaining), resolvedTool, remaining);
            case AgentEvent.NeedsUser:
                IReadOnlyList<string> marker;
                // With no call id, the wait covers every open call. For example, Open ["a","b"]
                // gives WaitFor ["a","b"], and an empty Open gives ["*"]. Union drops duplicates
                // before Cap trims to the newest 16.
                if (callId != null) marker = [callId];
                else marker = open.Count > 0 ? open : [AnyCall];
                return S(AgentState.Waiting, open, Cap(waiting.Union(marker).ToList()));
            // An answer clears every wait at once but keeps the running calls.
            case AgentEvent.Answered: return S(AgentState.Working, open, []);
            case AgentEvent.Finished: return S(AgentState.Finished, [], []);
            case AgentEvent.Interrupted: return S(AgentState.Idle, [], []);
            // End and any unlisted event produce the End state.
            default: return S(AgentState.End, [], []);
        }
    }
    /// <summary>
    /// Forces a state with empty lists, ignoring any previous file.
    /// </summary>
    public static StateFile Set(string tool, string session, AgentState state, DateTimeOffset now) =>
        new(tool, session, state, now, [], []);
    /// <summary>
    /// Keeps the last 16 entries, so the oldest ids are the ones dropped. A short list is returned
    /// as the same instance.
    /// </summary>
    private static List<string> Cap(List<string> ids) => ids.Count <= MaxCalls ? ids : [.. ids.Skip(ids.Count - MaxCalls)];

    /// <summary>
    /// With complete false, the span may be a truncated prefix, and whatever fields were read
    /// before the data ran out are returned. Only top-level properties count, because object and
    /// array values are skipped. A later duplicate property overwrites an earlier one.
    /// </summary>
    public static HookInput ReadHookInput(ReadOnlySpan<byte> json, bool complete)
    {
        string? session = null, ev = null, notification = null, source = null, toolUseId = null, toolName = null;
        // A leading UTF-8 byte order mark would make the first Read fail, so it is dropped.
        if (json.StartsWith("\uFEFF"u8)) json = json[3..];
        try
        {
            var reader = new Utf8JsonReader(json, complete, new JsonReaderState(new JsonReaderOptions { MaxDepth = 64 }));
            // If the input is not an object, the result is default, with every field null.
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return default;
            while (reader.Read())
            {
                if (reader.TokenType != JsonTokenType.PropertyName) continue;
                var field = reader.ValueTextEquals("session_id") ? 1 : reader.ValueTextEquals("hook_event_name") ? 2 :
                    reader.ValueTextEquals("notification_type") ? 3 : reader.ValueTextEquals("source") ? 4 :
                    reader.ValueTextEquals("tool_use_id") ? 5 : reader.ValueTextEquals("tool_name") ? 6 : 0;
                // In a partial buffer the value may be cut off, so reading stops with what was
                // already found.
                if (!reader.Read()) break;
                // Known fields are kept only as strings whose raw value is at most 512 bytes.
                // Other types and longer values are ignored.
                if (field != 0 && reader.TokenType == JsonTokenType.String && reader.ValueSpan.Length <= 512)
                {
                    var value = reader.GetString();
                    switch (field)
                    {
                        case 1: session = value; break;
                        case 2: ev = value; break;
                        case 3: notification = value; break;
                        case 4: source = value; break;
                        case 5: toolUseId = value; break;
                        default: toolName = value; break;
                    }
                }
                else if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray &&
                         !reader.TrySkip()) break;
            }
        }
        catch (JsonException) { }
        return new HookInput(session, ev, notification, source, toolUseId, toolName);
    }

    /// <summary>
    /// The time is written in UTC with milliseconds and a 'Z' suffix. Empty lists are omitted, and
    /// Parse reads a missing list as empty.
    /// </summary>
    public static byte[] Serialize(StateFile file)
    {
        using var stream = new MemoryStream(128);
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("tool", file.Tool);
            writer.WriteString("session", file.Session);
            writer.WriteString("state", StateName(file.State));
            writer.WriteString("at", file.At.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
            WriteList(writer, "open", file.Open); WriteList(writer, "waitFor", file.WaitFor);
            writer.WriteEndObject();
        }
        // The writer's using block ends first so its buffered output is flushed into the stream
        // before copying.
        return stream.ToArray();
    }
    private static void WriteList(Utf8JsonWriter writer, string name, IReadOnlyList<string> ids)
    {
        if (ids.Count == 0) return;
        writer.WriteStartArray(name); foreach (var id in ids) writer.WriteStringValue(id); writer.WriteEndArray();
    }
    /// <summary>
    /// Any deviation gives null. This includes a size over 4096 bytes or zero, duplicate property
    /// names, non-string scalars, more than 16 ids, unclean ids, or a wildcard in open. Unknown
    /// string properties are accepted and ignored.
    /// </summary>
    public static StateFile? Parse(ReadOnlySpan<byte> json)
    {
        if (json.Length > MaxFileBytes || json.Length == 0) return null;
        string? tool = null, session = null, stateName = null, at = null;
        List<string>? open = null, waitFor = null;
        try
        {
            // A depth of 3 allows the root object and its flat string arrays.
            var reader = new Utf8JsonReader(json, new() { MaxDepth = 3 });
            if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return null;
            var names = new HashSet<string>(StringComparer.Ordinal);
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
            {
                if (reader.TokenType != JsonTokenType.PropertyName) return null;
                var name = reader.GetString()!; if (!names.Add(name) || !reader.Read()) return null;
                if (name is "open" or "waitFor")
                {
                    if (reader.TokenType != JsonTokenType.StartArray) return null; var ids = new List<string>();
                    while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                    {
                        if (reader.TokenType != JsonTokenType.String || ids.Count == MaxCalls) return null;
                        var id = reader.GetString()!;
                        if (!IsCleanId(id) && !(id == AnyCall && name == "waitFor")) return null;
                        ids.Add(id);
                    }
                    if (name == "open") open = ids; else waitFor = ids; continue;
                }
                if (reader.TokenType != JsonTokenType.String) return null;
                var text = reader.GetString()!;
                switch (name) { case "tool": tool = text; break; case "session": session = text; break;
                    case "state": stateName = text; break; case "at": at = text; break; }
            }
            // Any token after the closing brace invalidates the file.
            if (reader.Read()) return null;
        }
        catch (JsonException) { return null; }
        // The tool must already be in clean lowercase form, and the session must be a clean id,
        // with no hashing here. A time without an offset is taken as UTC.
        if (tool is null || CleanTool(tool) != tool || !IsCleanId(session!) || ParseState(stateName) is not { } state ||
            !DateTimeOffset.TryParse(at, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var instant)) return null;
        return new(tool!, session!, state, instant, open ?? [], waitFor ?? []);
    }

    /// <summary>
    /// Each field is null when the hook payload lacked it as a short string.
    /// </summary>
    public readonly record struct HookInput(string? SessionId, string? HookEventName, string? NotificationType,
        string? Source = null, string? ToolUseId = null, string? ToolName = null);

    /// <summary>
    /// Equals compares the lists by content, which record equality would not do for list
    /// references. The hash leaves the lists out, and equal files still hash alike.
    /// </summary>
    public sealed record StateFile(string Tool, string Session, AgentState State, DateTimeOffset At,
        IReadOnlyList<string> Open, IReadOnlyList<string> WaitFor)
    {
        public StateFile(string tool, string session, AgentState state, DateTimeOffset at) : this(tool, session, state, at, [], []) { }

        public bool Equals(StateFile? other) =>
            other is not null && Tool == other.Tool && Session == other.Session && State == other.State && At == other.At &&
            Open.SequenceEqual(other.Open) && WaitFor.SequenceEqual(other.WaitFor);

        public override int GetHashCode() => HashCode.Combine(Tool, Session, State, At);
    }
}
