using System.Text.Json;
using System.Text.RegularExpressions;
using BrineZo.App.Services;
using BrineZo.Core;
using BrineZo.Core.Sources;

namespace BrineZo.App.Reports;

/// <summary>
/// Scrubs a support report of anything that could identify the person or leak a credential before a
/// word of it leaves the PC. Pure text in, safe text out.
/// </summary>
public sealed partial class ReportRedactor
{
    /// <summary>Below this a value is too short to be a credential — and would redact
    /// every "off" and "5" in a report (values shorter than this are dropped).</summary>
    public const int MinSecretLength = 6;

    /// <summary>Below this a NAME is too short to be one — short enough to match inside words.</summary>
    public const int MinNameLength = 3;

    /// <summary>What a redacted name becomes: recognisable as something having been removed, never
    /// the shape of a real username.</summary>
    public const string NameHidden = "[name hidden]";

    private readonly string[] _secrets;   // longest first, so a longer secret is never left half-redacted
    private readonly string? _profile;    // the user folder, without its trailing separator
    // Person NAMES — workspaces, teams, calendars, people. A separate list from the secrets, and
    // matched whole-word and case-insensitively rather than substring and exactly: a name like "Acme"
    // has to go wherever it is cased however it is cased, but never inside another word.
    private readonly Regex? _names;
    private readonly Regex? _user;        // the user name as a whole word, case-insensitive
    private readonly Regex? _machine;     // the PC name as a whole word, case-insensitive

    /// <param name="knownSecrets">Every secret on this PC; recognised and removed wherever they appear,
    /// even out of context. Shorter than <see cref="MinSecretLength"/> are dropped rather than matched.</param>
    /// <param name="userProfile">Stripped to <c>%USERPROFILE%</c> as well.</param>
    /// <param name="userName">A bare username, which appears on its own — not only inside a path.</param>
    /// <param name="machineName">The PC's name, which OS version strings and UNC paths carry.</param>
    /// <param name="names">Person NAMES to remove — workspaces, teams, calendars,
    /// who is signed in. Matched as whole words and case-insensitively. Shorter than
    /// <see cref="MinNameLength"/> are dropped: "Me" would redact half of a report.</param>
    public ReportRedactor(IEnumerable<string>? knownSecrets = null, string? userProfile = null,
                          string? userName = null, string? machineName = null,
                          IEnumerable<string>? names = null)
    {
        // A secret that repeats is listed once; one in the right order means the LONGEST that
        // occurs is what gets removed — a short token inside a longer key has to go last.
        _secrets = (knownSecrets ?? [])
            .Where(s => s is not null && s.Length >= MinSecretLength)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length)
            .ToArray();

        // A profile of three characters or fewer, such as "C:\", is not kept: stripping it would
        // rewrite every path on the drive. The trailing separator is trimmed so "C:\Users\x\"
        // still matches "C:\Users\x" in text.
        _profile = userProfile is { Length: > 3 } p ? p.TrimEnd('\\', '/') : null;

        // Names are trimmed before the length check, so " Me " counts as two characters and is
        // dropped. Longest first makes the alternation prefer "Acme Labs" over "Acme" when both
        // are listed.
        var ordered = (names ?? [])
            .Select(n => n.Trim())
            .Where(n => n.Length >= MinNameLength)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length)
            .Select(Regex.Escape)
            .ToList();
        // No letter or digit may touch the occurrence on either side: `Acme` must not match
        // inside `Acme1`, which is a different name.
        _names = ordered.Count == 0 ? null : new Regex(@"(?<![\p{L}\p{N}])(?:" + string.Join('|', ordered) +
                                                       @")(?![\p{L}\p{N}])",
                                                       RegexOptions.IgnoreCase);

        // Unlike names, user and PC names count only ASCII letters and digits as word characters,
        // so an accented letter beside them does not block a match.
        _user = !string.IsNullOrEmpty(userName) && userName.Length >= 3
            ? new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(userName) + @"(?![A-Za-z0-9])",
                        RegexOptions.IgnoreCase) : null;
        _machine = !string.IsNullOrEmpty(machineName) && machineName.Length >= 3
            ? new Regex(@"(?<![A-Za-z0-9])" + Regex.Escape(machineName) + @"(?![A-Za-z0-9])",
                        RegexOptions.IgnoreCase) : null;
    }

    /// <summary>A redactor for THIS PC: its user folder, user name and machine name. The names are the
    /// CALLER's to supply — this class reads no account.</summary>
    /// <param name="names">Person names to remove beside the user folder and PC name — see the
    /// <paramref name="names"/> parameter on the constructor.</param>
    public static ReportRedactor ForThisPc(IEnumerable<string>? knownSecrets, IEnumerable<string>? names) =>
        new(knownSecrets,
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.UserName, Environment.MachineName, names);

    /// <summary>Returns <paramref name="text"/> with private material replaced</summary>
    public string Redact(string text)
    {
        var output = text;

        // Secrets are replaced before anything else, so a secret containing the user folder or a
        // name is removed whole instead of being split by an earlier substitution.
        foreach (var secret in _secrets)
        {
            output = output.Replace(secret, "[hidden]", StringComparison.Ordinal);

            // A JSON file carries the same secret escaped; that form goes too.
            var json = JsonEncodedText.Encode(secret).ToString();
            // Skipped when escaping changes nothing, since the raw replacement above already
            // removed that form.
            if (json != secret)
            {
                output = output.Replace(json, "[hidden]", StringComparison.Ordinal);
            }

            // Some JSON writers escape a forward slash as `\/`. Only when the token has one.
            if (json.Contains('/'))
            {
                // Example: "a/b" is escaped as "a\/b" by such writers; this catches that form of
                // the JSON-escaped text.
                output = output.Replace(json.Replace("/", "\\/", StringComparison.Ordinal), "[hidden]", StringComparison.Ordinal);
            }
        }

        if (_profile is not null)
        {
            output = output.Replace(_profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            // A Windows path inside a JSON string is double-escaped.
            output = output.Replace(_profile.Replace(@"\", @"\\", StringComparison.Ordinal), "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        }

        // ANY user folder, not only this PC's: a support bundle travels, and the person reading it
        // should not see a colleague's path either (#514). Covers \Users\ and /Users/, doubled and not.
        output = UsersFolder().Replace(output, "%USERPROFILE%");

        // Names run after the path replacements, so a name inside a user folder has already become
        // %USERPROFILE% rather than leaving a half-redacted path.
        if (_names is not null)
        {
            output = _names.Replace(output, NameHidden);
        }

        output = AppLogging.Redact(output);

        // The value of a pair whose key is credentials-shaped is hidden, keeping its quotes.
        output = SecretValue().Replace(output, m =>
        {
            var value = m.Groups["value"].Value;
            // The matched value keeps its opening quote character, so quoted JSON or config text
            // stays well formed after masking; an unquoted value gets none.
            var quote = value.StartsWith('"') ? "\"" : value.StartsWith('\'') ? "'" : "";
            return m.Groups["key"].Value + m.Groups["sep"].Value + quote + "[hidden]" + quote;
        });

        output = ContentField().Replace(output, m =>
            $"\"{m.Groups["key"].Value}\"{m.Groups["sep"].Value}\"[hidden]\"");

        // Multiline makes ^ match at each line start, so only lines that begin with a property
        // name are masked. The parameters after ';' are dropped together with the value.
        output = IcalLine().Replace(output, m => m.Groups["key"].Value + ":[hidden]");

        // User and PC names go last, so the patterns above still see the original text; a name
        // inside a credential pair's value has already been hidden by then.
        if (_user is not null)
        {
            output = _user.Replace(output, "[user]");
        }
        if (_machine is not null)
        {
            output = _machine.Replace(output, "[pc]");
        }

        return output;
    }

    /// <summary>
    /// A <see cref="SourceState"/> with person name(s) removed: who is signed in, a
    /// quoted calendar name, and the label an online source puts before its status.
    /// </summary>
    /// <returns>The scrubbed state, and each name it removed in the order it met them — NOT
    /// de-duplicated.</returns>
    public static (SourceState Sanitized, IReadOnlyList<string> Names) ForReport(SourceState state)
    {
        var names = new List<string>();
        // Detail and Problem get the same two substitutions, in the same order. Names are recorded
        // in the order they are met, with duplicates kept, as the return contract states.
        var text = state.Detail is null ? null : SignedIn().Replace(state.Detail, m =>
        {
            names.Add(m.Groups["name"].Value);
            return m.Groups["lead"].Value + NameHidden;
        });
        text = text is null ? null : QuotedCalendar().Replace(text, m =>
        {
            names.Add(m.Groups["name"].Value);
            return "Calendar \"" + NameHidden + "\"";
        });

        // An online source's Detail opens with a label, never "Signed in as …", so the line above
        // does nothing for it (#738).
        if (state.Kind is SourceKind.Slack or SourceKind.TeamsApp)
        {
            // A null Detail is matched as an empty string, which never matches, so text stays
            // null.
            var labelled = LabelledStatus().Match(text ?? string.Empty);
            if (labelled.Success)
            {
                // The name is what came before the FIRST ": " — never the body, which keeps every
                // later one.
                names.Add(labelled.Groups["name"].Value);
                // Only the label is replaced. The rest keeps its own colons and newlines because
                // the pattern is lazy and Singleline.
                text = NameHidden + ": " + labelled.Groups["rest"].Value;
            }
        }

        var problem = state.Problem is null ? null : SignedIn().Replace(state.Problem, m =>
        {
            names.Add(m.Groups["name"].Value);
            return m.Groups["lead"].Value + NameHidden;
        });
        problem = problem is null ? null : QuotedCalendar().Replace(problem, m =>
        {
            names.Add(m.Groups["name"].Value);
            return "Calendar \"" + NameHidden + "\"";
        });

        return (state with { Detail = text, Problem = problem }, names);
    }

    /// <summary>
    /// The NAMES inside a secret — a workspace, a team, an organisation, a user name, a calendar.
    /// Parsed the same way as <see cref="ValuesOf"/>: keyed on the KEY, never the value's shape.
    /// Empty for one that parsed to no names.
    /// </summary>
    public static IEnumerable<string> NamesOf(byte[]? secret) => Strings(secret, names: true);

    /// <summary>A JSON value directly under one of these keys is a NAME: who or what
    /// the source is for. Keyed on the KEY, never on the value's shape — a value is whatever it is,
    /// and guessing its shape is how a workspace name would slip through for being lower-case.</summary>
    [GeneratedRegex(@"^(?:team|team_?name|team_?domain|workspace|workspace_?name|name|user_?name|preferred_?username|display_?name|given_?name|family_?name|calendar_?name|calendar_?summary|login_?hint|enterprise_?name)\z",
        RegexOptions.IgnoreCase)]
    private static partial Regex NameKey();

    /// <summary>
    /// A plain word or a host name: too common to be matched as a secret value, which would redact
    /// ordinary words all through a report.
    /// </summary>
    [GeneratedRegex(@"^(?:[A-Za-z]{1,40}|[a-z0-9\-]+(?:\.[a-z0-9\-]+)+)\z")]
    private static partial Regex PlainWord();

    /// <summary>The VALUES inside a secret that a report must not carry: the whole text, and each
    /// string in it that is not a plain word.</summary>
    public static IEnumerable<string> ValuesOf(byte[]? secret) => Strings(secret, names: false);

    /// <summary>The values of every secret on this PC, and the calendar titles, to hide from a report.</summary>
    public static IReadOnlyList<string> KnownSecrets(ISecretStore? store,
        IEnumerable<string>? calendarTitles = null)
    {
        // A missing store yields an empty list, and unreadable kinds are skipped, so the redactor
        // is still built with whatever could be read.
        var secrets = ReadAll(store, ValuesOf);
        // A calendar title never enters SourceState but appears whole in "Calendar "<title>"" —
        // and titles are masked precisely because people find them sensitive.
        secrets.AddRange(calendarTitles ?? []);
        return secrets;
    }

    /// <summary>The names inside THIS PC's secrets.</summary>
    public static IReadOnlyList<string> KnownNames(ISecretStore? store) => ReadAll(store, NamesOf);

    private static List<string> ReadAll(ISecretStore? store, Func<byte[]?, IEnumerable<string>> read)
    {
        var output = new List<string>();
        if (store is null)
        {
            return output;
        }

        // Every SecretKind is tried on its own, so one failing read leaves the remaining kinds in
        // the result.
        foreach (var kind in Enum.GetValues<SecretKind>())
        {
            // A secret that cannot be read is skipped; the others are still used.
            try
            {
                output.AddRange(read(store.Read(kind)));
            }
            catch (Exception)
            {
            }
        }

        return output;
    }

    private static IEnumerable<string> Strings(byte[]? secret, bool names)
    {
        if (secret is not { Length: > 0 })
        {
            yield break;
        }

        string text;
        try
        {
            // The throwing UTF-8 decoder rejects invalid bytes rather than substituting U+FFFD, so
            // a binary secret yields nothing instead of garbled text that could never match a
            // report.
            text = new System.Text.UTF8Encoding(false, true).GetString(secret);
        }
        catch (ArgumentException)
        {
            yield break;
        }

        // Only the values mode yields the whole text; the names mode returns JSON-derived names
        // alone.
        if (!names)
        {
            // The whole value and each credential's payload, which may hold a name of its own.
            yield return text.Trim();
        }

        JsonDocument? document = null;
        try
        {
            // A credential is modest and FLAT. The depth bound keeps a hostile one that IS
            // valid JSON from costing much.
            document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException)
        {
            // Not JSON: nothing more to derive.
        }
        if (document is null)
        {
            yield break;
        }
        // Iterative walk: a JSON credential payload is finite and flat, but this routine must never
        // throw past its caller, so recursion depth can never be free to grow.
        using (document)
        {
            // The stack makes the walk iterative. Array items inherit the property they sit under,
            // so ["Acme"] under "team" still counts as a name.
            var pending = new Stack<(string? Property, JsonElement Element)>([(null, document.RootElement)]);
            while (pending.Count > 0)
            {
                var (property, element) = pending.Pop();
                switch (element.ValueKind)
                {
                    case JsonValueKind.Object:
                        foreach (var child in element.EnumerateObject())
                        {
                            pending.Push((child.Name, child.Value));
                        }
                        break;
                    case JsonValueKind.Array:
                        foreach (var child in element.EnumerateArray())
                        {
                            pending.Push((property, child));
                        }
                        break;
                    case JsonValueKind.String when names:
                        if (property is not null && NameKey().IsMatch(property))
                        {
                            var candidate = element.GetString();
                            if (candidate is { Length: >= MinNameLength })
                            {
                                yield return candidate;
                            }
                        }
                        break;
                    case JsonValueKind.String when !names:
                        // Any string field long enough to be a credential and not a plain word.
                        var value = element.GetString();
                        // Example: "hunter2x" (8 characters, has a digit) is kept, while
                        // "password" or "api.example.com" match PlainWord and are not.
                        if (value is { Length: >= MinSecretLength }
                            && !PlainWord().IsMatch(value))
                        {
                            yield return value;
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A Windows USER profile inside <em>free text</em> — a <c>claude.json</c> value, a diagnostic
    /// line, an error message.
    ///
    /// <para>Requires the segment, so a <c>%USERPROFILE%</c> that was already substituted is left
    /// alone rather than substituted again. Covers both separators and the doubled ones a path has
    /// inside a JSON string.</para>
    /// </summary>
    [GeneratedRegex(@"\b[A-Za-z]:(?:\\\\|\\|/)Users(?:\\\\|\\|/)[^\\/""'<>|:*?\r\n]+", RegexOptions.IgnoreCase)]
    private static partial Regex UsersFolder();

    /// <summary>
    /// A <c>key=value</c> or <c>key: value</c> pair whose KEY is credentials-shaped (#511): the value
    /// is hidden even when it is not a known secret — one the disk no longer carries, or one shorter
    /// than <see cref="MinSecretLength"/>.
    /// </summary>
    [GeneratedRegex(
        @"(?<key>\b(?:pin|pins|password|passwd|passphrase|pwd|psk|pass|secret|token|apikey|api_key|access_token|refresh_token|id_token|client_secret|code_verifier|otapass|opass|cookie|set-cookie)\b[""']?)" +
        @"(?<sep>\s*[:=]\s*)" +
        @"(?<value>""(?:[^""\\]|\\.)*""|'[^']*'|\[hidden\]|[^\s,;}\]]+)",
        RegexOptions.IgnoreCase)]
    private static partial Regex SecretValue();

    /// <summary>Free-text fields, or their common equivalents, as
    /// serialised JSON (#511): their values are hidden.</summary>
    [GeneratedRegex(
        @"""(?<key>subject|title|summary|description|location|organizer|attendees|body|bodyPreview|preview|status_text|status_emoji|real_name|display_name|displayName|prompt|content|transcript|message|messages|text|cwd|last_assistant_message|ssid)""" +
        @"(?<sep>\s*:\s*)" +
        @"""(?:[^""\\]|\\.)*""",
        RegexOptions.IgnoreCase)]
    private static partial Regex ContentField();

    /// <summary>iCalendar content lines (RFC 5545): SUMMARY;LANGUAGE=en-US:…</summary>
    [GeneratedRegex(@"^(?<key>SUMMARY|DESCRIPTION|LOCATION|ORGANIZER|ATTENDEE|COMMENT|CONTACT|X-ALT-DESC)(?:;[^:\r\n]*)?:[^\r\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Multiline)]
    private static partial Regex IcalLine();

    /// <summary>An online source says who it is signed in as: `Signed in as x@y.com · TEAM`.</summary>
    [GeneratedRegex(@"(?<lead>Signed in (?:as|to) )(?<name>.+?)(?=\s*(?:$|\s·\s))", RegexOptions.Multiline)]
    private static partial Regex SignedIn();

    /// <summary>A calendar detail names the calendar: `Calendar "Alex's work calendar"`.</summary>
    [GeneratedRegex(@"Calendar ""(?<name>[^""]*)""")]
    private static partial Regex QuotedCalendar();

    /// <summary>A LABELLED statement: <c>NAME: rest</c>. Lazy up to the FIRST <c>: </c>, so the name
    /// is what a source PREFIXED — and a body that itself carries a colon keeps it (#738).
    /// Singleline: a status may carry its own newline.</summary>
    [GeneratedRegex(@"^(?<name>.+?): (?<rest>.*)\z", RegexOptions.Singleline)]
    private static partial Regex LabelledStatus();
}
