using System.Text.Json;
using BrineZo.Core.Settings;

namespace BrineZo.Core.Wled;

/// <summary>Handshake result: a BrineZo only if Name carries the prefix.</summary>
public sealed record MeterInfo(
    string Name,
    int LedCount,
    string Mac,
    string Version,
    int? Signal = null,
    string? Ip = null)
{
    public const string NamePrefix = "BrineZo";
    /// <summary>
    /// Ordinal and case-sensitive, so "brinezo" does not match.
    /// </summary>
    public bool IsBrineZo => Name.StartsWith(NamePrefix, StringComparison.Ordinal);

    /// <summary>Recognized edition. Unknown for an LED count outside the known layouts.</summary>
    public Edition Edition => MeterLayout.ForLedCount(LedCount)?.Edition ?? Edition.Unknown;

    /// <summary>The meter's own report. A top-level ip that is not IPv4 is dropped.</summary>
    public static MeterInfo Parse(JsonElement info) => new(
        Name: Text(info, "name"),
        LedCount: Int(Child(info, "leds"), "count") ?? 0,
        Mac: Text(info, "mac"),
        Version: Text(info, "ver"),
        Signal: Int(Child(info, "wifi"), "signal"),
        Ip: Validation.IsIpv4(Text(info, "ip")) ? Text(info, "ip") : null);

    /// <summary>
    /// TryGetProperty throws on a non-object element, so arrays, strings and JSON null yield no
    /// child instead.
    /// </summary>
    private static JsonElement? Child(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var c) ? c : null;

    /// <summary>
    /// A missing or non-string value becomes an empty string, never null.
    /// </summary>
    private static string Text(JsonElement e, string name)
        => Child(e, name) is { ValueKind: JsonValueKind.String } c ? c.GetString() ?? "" : "";

    /// <summary>
    /// Null when the parent or field is missing, not a number, fractional or outside Int32 range.
    /// </summary>
    private static int? Int(JsonElement? e, string name)
        => e is { } x && Child(x, name) is { ValueKind: JsonValueKind.Number } c && c.TryGetInt32(out var i) ? i : null;
}
