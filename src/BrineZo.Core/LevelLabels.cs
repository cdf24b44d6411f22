using System.Buffers;
using System.Globalization;
using System.Text;

namespace BrineZo.Core;

/// <summary>What each level calls itself.
///
/// <para>Two wordings ship. The <b>meeting pack</b> is the app's own: Free,
/// Away, Focus, On a call, In a meeting, Presenting, Do not disturb, plus
/// Flash. The <b>gamer pack</b> names the same eight as a gaming status.</para>
///
/// <para>On top of a pack, any level may carry a name of the user's own, as
/// long as <see cref="Clean"/> accepts it.</para></summary>
public sealed class LevelLabels : IEquatable<LevelLabels>
{
    /// <summary>The longest a label may be, in characters.</summary>
    public const int MaxLength = 24;

    /// <summary>The longest a name may be where the meter stores one, in
    /// UTF-8 bytes.</summary>
    public const int WledNameBytes = 32;

    /// <summary>The footer suffix a hold adds.</summary>
    public const string HoldSuffix = " (hold)";

    /// <summary>The most UTF-8 bytes a label may take.</summary>
    public const int MaxBytes = 25;

    private readonly Dictionary<Status, string> _custom;

    /// <summary>The eight seats in order: levels 0 to 6, then flash at 7.</summary>
    public static IReadOnlyList<Status> Levels { get; } =
    [
        Status.Free, Status.Away, Status.Focus, Status.OnACall, Status.InAMeeting, Status.Presenting, Status.DoNotDisturb, Status.Camera,
    ];

    /// <summary>
    /// Each pack holds eight names and eight chips in Levels order, since Index reads both arrays
    /// by seat number.
    /// </summary>
    private static readonly Dictionary<LabelPack, (string[] Names, string[] Chips)> Packs = new()
    {
        [LabelPack.Meeting] = (
            ["Free", "Away", "Focus", "On a call", "In a meeting", "Presenting", "Do not disturb", "Flash"],
            ["Free", "Away", "Focus", "Call", "Meeting", "Present", "DND", "Flash"]),
        [LabelPack.Gamer] = (
            ["Chill", "AFK", "Locked in", "On comms", "In a match", "Tryharding", "Tilted", "Vibe alert"],
            ["Chill", "AFK", "Locked", "Comms", "Match", "Tryhard", "Tilted", "Alert"]),
    };

    /// <summary>A new set of labels: a pack if its key is known (otherwise the
    /// meeting pack), then any names of your own, ignoring levels without a
    /// seat and names <see cref="Clean"/> refuses.</summary>
    public LevelLabels(LabelPack pack, IReadOnlyDictionary<Status, string>? custom = null)
    {
        // An enum value outside the table falls back to the meeting pack, so the Packs[Pack]
        // lookup in Chip cannot miss.
        Pack = Packs.ContainsKey(pack) ? pack : LabelPack.Meeting;
        _custom = [];
        // A null dictionary means no names of the user's own.
        foreach (var (level, name) in custom ?? new Dictionary<Status, string>())
        {
            // Names for levels without a seat are dropped, and a kept name is stored trimmed.
            if (Levels.Contains(level) && Clean(name) is { } clean)
            {
                _custom[level] = clean;
            }
        }
        // Built once here, which works because _custom is never changed after construction.
        PresetNames = Levels.Select(Name).ToList();
    }

    /// <summary>The pack these labels are based on.</summary>
    public LabelPack Pack { get; }

    /// <summary>The name this level is shown under: the user's own if there
    /// is one, else the pack's.</summary>
    public string Name(Status level) => _custom.TryGetValue(level, out var custom) ? custom : PackName(Pack, level);

    /// <summary>The short name this level is shown under: the user's own name
    /// if there is one, else the pack's chip. Empty for a level with no seat.</summary>
    public string Chip(Status level)
    {
        if (_custom.TryGetValue(level, out var custom))
        {
            return custom;
        }
        // A level with no seat has no chip, so it reads as empty.
        return Index(level) is { } i ? Packs[Pack].Chips[i] : "";
    }

    /// <summary>True when this level carries a name of the user's own.</summary>
    public bool IsCustom(Status level) => _custom.ContainsKey(level);

    /// <summary>The name of every seat, in <see cref="Levels"/> order.</summary>
    public IReadOnlyList<string> PresetNames { get; }

    /// <summary>A pack's own wording for one level; "Off" for a level with no
    /// seat. An unknown pack reads as the meeting pack.</summary>
    public static string PackName(LabelPack pack, Status level) => Index(level) is { } i
        ? Packs[Packs.ContainsKey(pack) ? pack : LabelPack.Meeting].Names[i]
        : "Off";

    /// <summary>The settings key for a level: its number, or "flash" for
    /// flash. See <see cref="FromKey"/>.</summary>
    public static string Key(Status level) => level == Status.Camera ? "flash" : ((int)level).ToString(CultureInfo.InvariantCulture);

    /// <summary>The level a settings key names, or null when the key is not
    /// one: "flash" (any case) or a single digit from 0 to 6.</summary>
    public static Status? FromKey(string key) =>
        string.Equals(key, "flash", StringComparison.OrdinalIgnoreCase) ? Status.Camera
        : key is { Length: 1 } && key[0] is >= '0' and <= '6' ? (Status)(key[0] - '0')
        : null;

    /// <summary>The label trimmed, or null when it is blank or
    /// <see cref="NameError"/> finds fault with it.</summary>
    public static string? Clean(string? text)
    {
        // Null, empty and all-whitespace input all end up null here.
        var trimmed = text?.Trim();
        return string.IsNullOrEmpty(trimmed) || NameError(trimmed) is not null ? null : trimmed;
    }

    /// <summary>Why a label is not acceptable, or null when it is: too many
    /// characters, characters that cannot be shown, or too many bytes.</summary>
    public static string? NameError(string text)
    {
        // NameError trims for itself, so untrimmed text gets the same verdict as through Clean.
        var trimmed = text.Trim();
        // Length counts UTF-16 units, so an emoji outside the basic plane uses two of the 24.
        if (trimmed.Length > MaxLength)
        {
            return $"Keep it to {MaxLength} characters.";
        }
        var span = trimmed.AsSpan();
        while (!span.IsEmpty)
        {
            // A lone surrogate decodes as invalid data rather than Done and is refused.
            var status = Rune.DecodeFromUtf16(span, out var rune, out var consumed);
            if (status != OperationStatus.Done
                || Rune.GetUnicodeCategory(rune) is UnicodeCategory.LineSeparator
                    or UnicodeCategory.ParagraphSeparator
                    or UnicodeCategory.Control
                    or UnicodeCategory.Format
                    or UnicodeCategory.Surrogate
                    or UnicodeCategory.PrivateUse
                    or UnicodeCategory.OtherNotAssigned)
            {
                return "Use letters, numbers, spaces and punctuation only.";
            }
            // Advances by one or two units per rune, so the loop always ends.
            span = span[consumed..];
        }
        // Checked last because characters can fit and bytes still not: thirteen "é" are 13
        // characters but 26 bytes, over 25.
        return Encoding.UTF8.GetByteCount(trimmed) > MaxBytes
            ? "Too long for the meter: accents and emoji count extra."
            : null;
    }

    /// <summary>
    /// Names compare ordinally and key by key, so the order they were added in does not matter.
    /// </summary>
    public bool Equals(LevelLabels? other) =>
        other != null && (ReferenceEquals(this, other) || Pack == other.Pack && _custom.Count == other._custom.Count && _custom.All(c => other._custom.TryGetValue(c.Key, out var v) && v == c.Value));

    public override bool Equals(object? obj) => Equals(obj as LevelLabels);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Pack);
        // Sorting by level gives equal label sets the same hash whatever their dictionary order,
        // matching Equals.
        foreach (var (level, name) in _custom.OrderBy(c => c.Key))
        {
            hash.Add(level);
            hash.Add(name);
        }
        return hash.ToHashCode();
    }

    /// <summary>The meeting pack with no names of the user's own.</summary>
    public static LevelLabels Default { get; } = new(LabelPack.Meeting);

    /// <summary>Where each level sits: 0 to 6, flash at 7.</summary>
    private static int? Index(Status level) => level switch
    {
        >= Status.Free and <= Status.DoNotDisturb => (int)level,
        Status.Camera => 7,
        _ => null,
    };
}
