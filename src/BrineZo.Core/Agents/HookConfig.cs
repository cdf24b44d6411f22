using System.Collections;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrineZo.Core.Agents;

/// <summary>The hooks BrineZo runs in Claude and the JSON we put in its config; pure so it's testable.</summary>
public static class HookConfig
{
    /// <summary>A handler is ours if its command names bm-agent with --from-brinezo.</summary>
    public static bool IsOurs(JsonNode handler) => HelperPath(handler) is not null;

    /// <summary>
    /// The helper a handler of ours runs, or null if it isn't one of ours. Tokens
    /// aren't split naively on spaces: whitespace inside quotes is part of one token.
    /// </summary>
    public static string? HelperPath(JsonNode handler)
    {
        if (handler is not JsonObject h || !TryString(h["command"], out var command)) return null;
        string token;
        bool flag;
        // With an "args" array the whole command is the path and the flag must be a separate
        // argument, so the command is not split.
        if (h["args"] is JsonArray args)
        {
            token = command.Trim();
            flag = args.Any(a => TryString(a, out var s) && s == AgentProtocol.Marker);
        }
        else
        {
            var rest = command.Trim();
            if (rest.StartsWith('"'))
            {
                // The hook form quotes the path; its spaces are part of the token.
                var close = rest.IndexOf('"', 1);
                // An unclosed quote can't name a path, so the handler is treated as not ours.
                if (close < 0) return null;
                token = rest[1..close];
                rest = rest[(close + 1)..];
            }
            else
            {
                var space = rest.IndexOf(' ');
                token = space < 0 ? rest : rest[..space];
                rest = space < 0 ? "" : rest[space..];
            }
            flag = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Contains(AgentProtocol.Marker);
        }
        // Both slash styles end at the last separator: "C:/x/bm-agent.exe" gives "bm-agent.exe".
        // The token is returned as written, not normalised.
        var name = token.Replace('/', '\\');
        name = name[(name.LastIndexOf('\\') + 1)..];
        return flag && name.Equals(AgentProtocol.HelperFileName, StringComparison.OrdinalIgnoreCase) ? token : null;
    }

    /// <summary>The paths of our helpers inside the config; more than one means a doctor fault.</summary>
    public static IReadOnlyList<string> HelperPaths(JsonObject root) =>
        Handlers(root).Select(HelperPath).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>True iff the config is exactly BrineZo's hook block at <paramref name="helper"/>.</summary>
    public static bool IsInstalled(JsonObject root, HookSpec spec, string helper)
    {
        var hooks = root["hooks"] as JsonObject;
        if (hooks is null) return false;
        var ours = 0;
        foreach (var (name, list) in hooks)
        {
            if (list is not JsonArray matchers) continue;
            foreach (var matcher in matchers)
            {
                var handlers = (matcher as JsonObject)?["hooks"] as JsonArray;
                var count = handlers?.Count(IsOurs) ?? 0;
                if (count == 0) continue;
                // Any group holding one of ours must sit under a spec event, hold only ours and
                // match the spec group exactly. Anything else means the config isn't ours as
                // installed.
                if (!spec.Events.Contains(name) || count != handlers!.Count || !JsonNode.DeepEquals(matcher, spec.Group(helper, name)))
                    return false;
                ours++;
            }
        }
        // Each spec event needs its key to hold a list, and there must be as many of our groups as
        // spec events.
        return ours == spec.Events.Count && spec.Events.All(e => hooks[e] is JsonArray);
    }

    /// <summary>Make the config ours: our groups untouched where they are, strays and helpers out.</summary>
    public static bool Install(JsonObject root, HookSpec spec, string helper)
    {
        // Returns false when nothing changed, so the caller can skip rewriting the file.
        if (IsInstalled(root, spec, helper)) return false;
        var hooks = root["hooks"] as JsonObject;
        if (hooks is null)
        {
            // A "hooks" value of another kind is not overwritten; the user's data is left for them
            // to sort out.
            if (root["hooks"] is not null) throw new InvalidDataException("\"hooks\" isn't an object");
            root["hooks"] = hooks = new JsonObject();
        }
        // The keys are snapshotted first because RemoveFrom can delete keys while this runs. On
        // events outside the spec only our handlers go; other handlers stay.
        foreach (var stray in hooks.Select(p => p.Key).Where(k => !spec.Events.Contains(k)).ToList())
            RemoveFrom(hooks, stray, out _);
        foreach (var name in spec.Events)
        {
            var list = hooks[name] as JsonArray;
            if (list is null)
            {
                if (hooks[name] is not null) throw new InvalidDataException("\"hooks." + name + "\" isn't a list");
                hooks[name] = list = new JsonArray();
            }
            var ours = -1;
            for (var i = 0; i < list.Count; i++)
            {
                if (list[i] is not JsonObject matcher) continue;
                var handlers = matcher["hooks"] as JsonArray;
                // The first group made only of ours is reused in place, so its position in the
                // list is kept.
                if (handlers is { Count: > 0 } && handlers.All(IsOurs)) { ours = i; break; }
            }
            var desired = spec.Group(helper, name);
            if (ours < 0) { list.Add(desired); ours = list.Count - 1; }
            else if (!JsonNode.DeepEquals(list[ours], desired)) list[ours] = desired;
            // Claude runs every helper of ours a config holds; one helper, not several.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (i == ours || list[i] is not JsonObject matcher) continue;
                if (matcher["hooks"] is not JsonArray handlers) continue;
                for (var j = handlers.Count - 1; j >= 0; j--)
                    if (IsOurs(handlers[j])) handlers.RemoveAt(j);
                if (handlers.Count == 0) list.RemoveAt(i);
            }
        }
        return true;
    }

    /// <summary>Strip our groups, dropping `hooks` once nothing is left in it.</summary>
    public static bool Remove(JsonObject root) => Remove(root, out _);

    /// <summary>
    /// As <see cref="Remove(JsonObject)"/>, plus whether a group of ours is tangled
    /// with a hook that isn't: Claude's groups are arrays, so a manual edit can pack
    /// them, and taking ours alone takes the whole array with it.
    /// </summary>
    public static bool Remove(JsonObject root, out bool movedOthers)
    {
        movedOthers = false;
        if (root["hooks"] is not JsonObject hooks) return false;
        var removed = false;
        foreach (var name in hooks.Select(p => p.Key).ToList())
        {
            removed |= RemoveFrom(hooks, name, out var moved);
            movedOthers |= moved;
        }
        if (removed && hooks.Count == 0) root.Remove("hooks");
        return removed;
    }

    private static bool RemoveFrom(JsonObject hooks, string name, out bool movedOthers)
    {
        movedOthers = false;
        if (hooks[name] is not JsonArray list) return false;
        // Tangled: a group that's ours and isn't, or ours after one that isn't.
        var seen = false;
        foreach (var node in list)
        {
            // A non-group entry after one of our groups counts as tangled.
            if ((node as JsonObject)?["hooks"] is not JsonArray handlers) { movedOthers |= seen; continue; }
            var ours = handlers.Count(IsOurs);
            if (ours < handlers.Count)
            {
                var firstOurs = -1;
                var lastOther = -1;
                for (var i = 0; i < handlers.Count; i++)
                    if (IsOurs(handlers[i])) firstOurs = firstOurs < 0 ? i : firstOurs;
                    else lastOther = i;
                // A mixed group is tangled if a group wholly ours came before it, or if ours
                // precede another handler inside it.
                movedOthers |= seen || (firstOurs >= 0 && firstOurs < lastOther);
            }
            else if (ours > 0) seen = true;
        }
        var removed = false;
        for (var i = list.Count - 1; i >= 0; i--)
        {
            // Entries that aren't groups with a handler list are left untouched.
            if (list[i] is not JsonObject matcher || matcher["hooks"] is not JsonArray handlers) continue;
            var before = handlers.Count;
            for (var j = handlers.Count - 1; j >= 0; j--)
                if (IsOurs(handlers[j])) handlers.RemoveAt(j);
            // Groups that had none of ours are skipped, so only groups we emptied are dropped.
            if (handlers.Count == before) continue;
            removed = true;
            if (handlers.Count == 0) list.RemoveAt(i);
        }
        // The event key goes only if we emptied it; an event list that was already empty stays.
        if (removed && list.Count == 0) hooks.Remove(name);
        return removed;
    }

    /// <summary>
    /// A missing or non-object "hooks" yields no handlers; non-list events and non-group entries
    /// are skipped.
    /// </summary>
    private static IEnumerable<JsonNode> Handlers(JsonObject root) =>
        (root["hooks"] as JsonObject)?.SelectMany(p => p.Value as JsonArray ?? new JsonArray())
            .OfType<JsonObject>().Select(g => g["hooks"]!).OfType<JsonArray>().SelectMany(h => h)
            ?? [];

    private static bool TryString(JsonNode? node, out string value)
    {
        value = "";
        // On false, value stays "", so callers get a non-null string either way.
        return node is JsonValue v && v.TryGetValue<string>(out var s) && s is { } && (value = s) == s;
    }
}
