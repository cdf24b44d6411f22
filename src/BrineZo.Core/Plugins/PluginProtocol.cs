using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrineZo.Core.Settings;

namespace BrineZo.Core.Plugins;

/// <summary>
/// The packs, as BrineZo buckets them. One file's category is decided by looking
/// its id up here: the assistant connector by its own id, first-party recipes by
/// the recipe table, and everything else is a program of the person's own.
/// </summary>
public static class PluginCategories
{
    /// <summary>
    /// Ordinal comparison in Of means only this exact id, with no case variants, is counted as the
    /// assistant connector.
    /// </summary>
    public const string McpId = "com.thebrinezo.mcp";

    /// <summary>What a pack is, by its id alone. A manifest never names its own
    /// category, so a stranger's pack cannot declare itself an assistant or a recipe.</summary>
    public static PluginCategory Of(string id) =>
        id == null ? PluginCategory.Programs
        : string.Equals(id, McpId, StringComparison.Ordinal) ? PluginCategory.Assistants
        : RecipeIds.ContainsKey(id) ? PluginCategory.Recipes
        : PluginCategory.Programs;

    /// <summary>What the session page calls a section.</summary>
    public static string Title(PluginCategory category) => category switch
    {
        PluginCategory.Assistants => "AI assistants",
        PluginCategory.Recipes => "Recipes",
        _ => "Your own programs",
    };

    /// <summary>How the consent dialog names a pack a person is about to switch on.
    /// Recipes are named from the first-party table, never from the pack's own title.</summary>
    public static string PromptLabel(string id) => Of(id) switch
    {
        PluginCategory.Assistants => "AI assistant",
        PluginCategory.Recipes => "Recipe: " + RecipeIds[id],
        _ => "Your own program",
    };

    /// <summary>Whether the switch for one category is on; a missing section reads
    /// as its defaults.</summary>
    public static bool IsOn(PluginsSection plugins, PluginCategory category)
    {
        // A null section behaves as a fresh CategoriesSection, so the category defaults apply.
        var c = plugins.Categories ?? new CategoriesSection();
        return category switch
        {
            PluginCategory.Assistants => c.Assistants,
            PluginCategory.Recipes => c.Recipes,
            _ => c.Programs,
        };
    }

    /// <summary>Whether one of these is speaking: the master, its own switch, and
    /// the switch for the world it is in.</summary>
    public static bool IsSwitchedOn(PluginsSection plugins, PluginEntry entry) =>
        plugins.Enabled && entry.Enabled && IsOn(plugins, Of(entry.Id));

    /// <summary>
    /// Every first-party recipe, by its id, and what a person is asked about instead
    /// of the title its file reads out. Of() and the prompt both read this one table.
    /// </summary>
    public static IReadOnlyDictionary<string, string> RecipeIds { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["com.thebrinezo.focus"] = "Focus timer",
            ["com.thebrinezo.stream"] = "Stream status",
            ["com.thebrinezo.gamestate"] = "Game state receiver",
            ["com.thebrinezo.vibe"] = "Vibe meter",
            ["com.thebrinezo.cli"] = "Command line",
            ["com.thebrinezo.loudness"] = "Mic loudness",
            ["com.thebrinezo.webhook"] = "Webhook bridge",
        };
}

/// <summary>
/// The contract a plugin talks to. Everything the connector will accept from a
/// manifest or an endpoint lives here; the listener only moves bytes.
/// </summary>
public static partial class PluginRules
{
    /// <summary>
    /// Ports below MinPort are reserved by the system on common platforms.
    /// </summary>
    public const int DefaultPort = 47820;
    public const int MinPort = 1024;
    public const int MaxPort = 65535;
    public const int MaxPlugins = 32;
    public const int MaxSignals = 32;
    public const int MaxNameLength = 64;
    public const int MaxLabelLength = 64;
    public const int MinTtlSeconds = 1;
    public const int MaxTtlSeconds = 600;
    public const string LevelPrefix = "level-";

    /// <summary>Connection-level wants an endpoint may list.</summary>
    public const string WantSignals = "signals", WantStatus = "status", WantTaps = "taps",
        WantEffects = "effects";

    public static IReadOnlyList<string> KnownWants { get; } = [WantSignals, WantStatus, WantTaps, WantEffects];

    // Lifetimes are advisory (the poll is the source of truth), bounded both ways: a
    // one-second cell is repaint noise, and a ten-minute one keeps an absent plugin
    // looking present for longer than a person checking why watches.

    // The levels a plugin may set, and the signal names that set them.
    public static IReadOnlyList<Status> ApiLevels { get; } =
        [Status.Free, Status.Away, Status.Focus, Status.OnACall, Status.InAMeeting, Status.Presenting, Status.DoNotDisturb, Status.Camera];
    /// <summary>
    /// Computed once from ApiLevels, so adding a level there also adds its signal name here.
    /// </summary>
    public static IReadOnlyList<string> LevelSignals { get; } = [.. ApiLevels.Select(LevelSignal)];

    /// <summary>The signal that sets this level: the prefix and the level's number,
    /// except Camera, which is <c>level-flash</c>.</summary>
    public static string LevelSignal(Status level) =>
        level == Status.Camera ? "level-flash" : LevelPrefix + ((int)level).ToString(CultureInfo.InvariantCulture);

    /// <summary>The level a <c>level-</c> signal names, or null.</summary>
    public static Status? LevelOfSignal(string name) =>
        ApiLevels.Cast<Status?>().FirstOrDefault(l => LevelSignal(l!.Value) == name);

    /// <summary>How a level is named on the wire: "off" and "flash" (Camera) by name,
    /// every other level by its number.</summary>
    public static object ApiLevel(Status level) => level switch
    {
        Status.Off => "off",
        Status.Camera => "flash",
        _ => (int)level,
    };

    public static Status? LevelFromApi(JsonElement value)
    {
        // Only 0 to 6 are accepted as numbers; Camera has no number on the wire and arrives as the
        // string "flash", matching ApiLevel.
        if (value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out var n) && n >= 0 && n <= 6)
            return (Status)n;
        return value.ValueKind == JsonValueKind.String && value.GetString() == "flash"
            ? Status.Camera : null;
    }

    /// <summary>
    /// Display-safe rendering of text a plugin chose. Strict UTF-16 decode: unpaired
    /// surrogates, and control, format, separator, private-use and unassigned
    /// characters, come through as <c>&lt;U+XXXX&gt;</c> rather than being shown
    /// or replaced.
    /// </summary>
    public static string EscapeText(string text)
    {
        var sb = new StringBuilder(text.Length);
        var span = text.AsSpan();
        while (!span.IsEmpty)
        {
            var status = Rune.DecodeFromUtf16(span, out var rune, out var consumed);
            // A zero count on a failed decode would never advance the span; forcing at least one
            // keeps the loop finite.
            consumed = Math.Max(consumed, 1);
            if (status != OperationStatus.Done)
            {
                // An invalid decode is an unpaired surrogate, so exactly one UTF-16 unit is
                // escaped and skipped, for example a lone high surrogate 0xD800 becomes
                // "<U+D800>".
                sb.Append("<U+").Append(((int)span[0]).ToString("X4", CultureInfo.InvariantCulture)).Append('>');
                span = span[1..];
                continue;
            }
            span = span[consumed..];
            var cat = Rune.GetUnicodeCategory(rune);
            // These categories are shown as code points so hidden bidi, zero-width or unassigned
            // characters stay visible to a person reading the text.
            if (cat is UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.LineSeparator
                or UnicodeCategory.ParagraphSeparator or UnicodeCategory.OtherNotAssigned)
                sb.Append("<U+").Append(rune.Value.ToString("X4", CultureInfo.InvariantCulture)).Append('>');
            else
                sb.Append(rune.ToString());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Text with the unsafe characters stripped rather than escaped, cut to at most
    /// <paramref name="max"/> characters. Stripped: Cc, Cf (bidi + ZWSP), Cs, Co, Cn
    /// and unpaired surrogates. Whitespace and line or paragraph separators COLLAPSE
    /// to one space between kept characters — deleting between words would glue
    /// intact tokens together. A field with nothing left is null.
    /// </summary>
    public static string? CleanText(string? text, int max)
    {
        if (text == null) return null;
        // Capacity is bounded by max so a huge input does not reserve a huge buffer.
        var sb = new StringBuilder(Math.Min(text.Length, max * 2));
        var gap = false; // whitespace since the last kept rune
        var span = text.AsSpan();
        while (!span.IsEmpty)
        {
            var status = Rune.DecodeFromUtf16(span, out var rune, out var consumed);
            // Advancing by at least one unit means a malformed sequence cannot stall the loop.
            span = span[Math.Max(consumed, 1)..];
            if (status != OperationStatus.Done) continue; // an unpaired surrogate is Cs: dropped
            var cat = Rune.GetUnicodeCategory(rune);
            if (Rune.IsWhiteSpace(rune) || cat is UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator)
            { gap = sb.Length > 0; continue; }
            if (cat is UnicodeCategory.Control or UnicodeCategory.Format
                or UnicodeCategory.Surrogate or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned)
                continue; // legitimately empty output, unlike the escapes in EscapeText
            // The pending space counts toward the limit with the rune, so a rune that fits only
            // without its space stops the output; with max 5, "abcd e" gives "abcd".
            var grow = rune.Utf16SequenceLength + (gap ? 1 : 0);
            // Stopping rather than skipping keeps the output a prefix of the cleaned text instead
            // of splicing later characters in.
            if (sb.Length + grow > max) break;
            if (gap) { sb.Append(' '); gap = false; }
            sb.Append(rune.ToString());
        }
        // Trailing whitespace only ever sets the gap flag, so this trim covers only what the loop
        // could leave.
        var s = sb.ToString().TrimEnd();
        return s.Length == 0 ? null : s;
    }

    // STRUCTURE as well as policy: an id also becomes a path component, so "..", "",
    // separators and out-of-policy characters remain impossible.
    // \z, not \Z: .NET's \Z matches before a TRAILING NEWLINE.
    [GeneratedRegex(@"^[a-z0-9.-]{3,64}\z")]
    private static partial Regex Id();

    /// <summary>
    /// Signal names also use \z, so a trailing newline cannot slip past the anchor.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9-]{1,48}\z")]
    private static partial Regex SignalName();

    /// <summary>
    /// A null id is rejected before the regex runs.
    /// </summary>
    public static bool IsValidId(string id) => id != null && Id().IsMatch(id);
    /// <summary>Whole-name match on the device alphabet: lowercase, digits, hyphen,
    /// 1–48 characters.</summary>
    public static bool IsValidSignal(string name) => name != null && SignalName().IsMatch(name);
    public static bool IsLevelSignal(string name) => LevelSignals.Contains(name);
    public static bool IsApiLevel(Status level) => ApiLevels.Contains(level);
}
