using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace BrineZo.Core.Settings;

public static partial class Validation
{
    public const int MaxKeywords = 20;
    public const int MaxKeywordLength = 40;
    public const int MaxExcludedApps = 50;

    /// Null when the keyword may be added; otherwise what read-back should show.
    public static string? KeywordError(string text, IReadOnlyList<string> existing)
    {
        var keyword = text.Trim();
        if (keyword.Length == 0) return "Type a word first.";
        // "Under 41" means at most 40, which matches MaxKeywordLength.
        if (keyword.Length > MaxKeywordLength) return $"Keep it under {MaxKeywordLength + 1} characters.";
        if (existing.Any(k => string.Equals(k.Trim(), keyword, StringComparison.OrdinalIgnoreCase)))
            return "That keyword is already in the list.";
        // This is checked after the duplicate test, so a full list still reports a duplicate
        // first.
        if (existing.Count >= MaxKeywords) return $"Up to {MaxKeywords} keywords.";
        return null;
    }

    /// Null when the duration may be applied; otherwise the read-back sentence.
    public static string? HoldMinutesError(int minutes)
    {
        if (minutes is < 5 or > 480) return "Pick 5 to 480 minutes.";
        return minutes % 5 == 0 ? null : "Use steps of 5 minutes.";
    }

    /// Accepts #RRGGBB or RRGGBB; returns null otherwise. Normalized form is uppercase with '#'.
    public static string? NormalizeColor(string? text)
    {
        if (text is null) return null;
        // Only leading '#' characters are removed, so "##FFF000" is accepted as well.
        var t = text.Trim().TrimStart('#');
        if (!HexColor().IsMatch(t)) return null;
        return "#" + t.ToUpperInvariant();
    }

    /// Start and end equal would run "always on", which this switch is not. Null when the window
    /// is usable; otherwise the read-back sentence.
    public static string? NightTimesError(TimeOnly from, TimeOnly to)
        => from == to ? "Start and end can't be the same time." : null;

    /// A dotted IPv4 address, with an optional port.
    public static bool IsIpv4(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var parts = text.Trim().Split(':');
        if (parts.Length > 2) return false;
        // Requiring three dots rejects short forms that IPAddress.TryParse would accept, such as
        // "10.1".
        if (parts[0].Count(c => c == '.') != 3 || !IPAddress.TryParse(parts[0], out var ip))
            return false;
        if (ip.AddressFamily != AddressFamily.InterNetwork) return false;
        return parts.Length == 1
               || (int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var port)
                   && port is >= 1 and <= 65535);
    }

    /// Accepts https:// or webcal:// (the latter upgraded). Names the input back when it can't
    /// fix it, so Settings can say what to copy instead of rejecting the paste in silence.
    public static Uri? CalendarUrl(string? text, out string? error)
    {
        // The generic message is set first and stays in place on every null return except the http
        // case.
        error = "Paste the calendar's private link (it starts with https:// or webcal://).";
        if (string.IsNullOrWhiteSpace(text) || !Uri.TryCreate(text.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme == "webcal" || uri.Scheme == "webcals")
            uri = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
        if (uri.Scheme == Uri.UriSchemeHttp)
        {
            error = "That link isn't encrypted (http://). Use the https:// or webcal:// link your calendar gives you.";
            return null;
        }
        // This rejects other schemes, such as ftp or file, with the generic message.
        if (uri.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(uri.Host)) return null;
        error = null;
        return uri;
    }

    /// 12 hex digits, separators dropped, lowercased. Null for anything else.
    public static string? NormalizeMac(string? text)
    {
        if (text is null) return null;
        var hex = new string(text.Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
        // Only '-', '.' and ':' may separate the digits; any other character, including spaces,
        // rejects the whole input.
        return hex.Length == 12 && text.Count(c => !Uri.IsHexDigit(c) && c is not ('-' or '.' or ':')) == 0
            ? hex
            : null;
    }

    public static bool IsComPort(string? text) => text is not null && ComPort().IsMatch(text);

    [GeneratedRegex("^[0-9A-Fa-f]{6}$")]
    private static partial Regex HexColor();

    /// <summary>
    /// This matches COM1 through COM999 in any case; a leading zero such as COM0 or COM01 fails.
    /// </summary>
    [GeneratedRegex("^COM[1-9][0-9]{0,2}$", RegexOptions.IgnoreCase)]
    private static partial Regex ComPort();
}
