using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BrineZo.App.Reports;

/// <summary>
/// The allow-listed "agents" JSON object: tool names, mode words, small counts and
/// the configured hook entries, each validated before it's written (a value that
/// fails is shown as "(unreadable)"). Sessions are counted per state only.
/// A hook entry under the user's profile is written in its redacted form; any other
/// is reduced to its filename.
/// </summary>
public static partial class AgentReportJson
{
    public static JsonObject Build(IAgentReportSource source, ReportRedactor redactor)
    {
        AgentReport report;
        try
        {
            report = source.Read();
        }
        catch (Exception ex)
        {
            // Only the exception's type name is kept, since its message could carry paths or other
            // user text into the report.
            report = AgentReport.NotAvailable("Couldn't read the AI agents source (" + ex.GetType().Name + ").");
        }
        JsonArray tools = new();
        // Every list is capped at 16 items, so a damaged source can't grow the report without
        // bound.
        foreach (AgentToolReport tool in report.Tools.Take(16))
        {
            JsonArray entries = new();
            foreach (string entry in tool.HookEntries.Take(16)) entries.Add(HookPath(entry, redactor));
            tools.Add(new JsonObject
            {
                ["tool"] = Clean(tool.Tool, Word(), 32),
                ["mode"] = Clean(tool.Mode, Word(), 16),
                ["hookEntries"] = entries,
            });
        }
        JsonObject byState = new();
        foreach ((string state, int count) in report.SessionsByState.Take(16))
        {
            // A state name that isn't a plain word is dropped entirely rather than shown as
            // "(unreadable)", because it would be a JSON key.
            if (!Word().IsMatch(state)) continue;
            // Counts are clamped to 0 to 10000, so a negative or huge value can't make it into the
            // output.
            byState[state] = Math.Clamp(count, 0, 10000);
        }
        return new JsonObject
        {
            ["available"] = report.Available,
            ["tools"] = tools,
            ["sessionsByState"] = byState,
            ["note"] = report.Note is null ? null : Clean(report.Note, Sentence(), 200),
        };
    }

    /// <summary>The form a hook entry is reported in: the redacted path when it's under
    /// the user's profile, otherwise only the filename.</summary>
    public static string HookPath(string path, ReportRedactor redactor)
    {
        // Redaction runs first, so the profile check sees the placeholder form and never the real
        // user folder.
        string redacted = redactor.Redact(path);
        if (redacted.StartsWith("%USERPROFILE%\\", StringComparison.Ordinal)
            || redacted.StartsWith("%USERPROFILE%/", StringComparison.Ordinal))
        {
            return Clean(redacted, PathLike(), 260);
        }
        // Outside the user's profile: show only the filename.
        return Clean(Path.GetFileName(path.Replace('/', '\\').TrimEnd('\\')), Word(), 32);
    }

    /// <summary>
    /// Text is cut to max before it's matched, so a long value that's valid in its first max
    /// characters is kept, shortened.
    /// </summary>
    private static string Clean(string text, Regex allowed, int max)
        => (text.Length > max ? text[..max] : text) is { } cut && allowed.IsMatch(cut) ? cut : "(unreadable)";

    [GeneratedRegex(@"^[A-Za-z0-9._\-]{1,32}\z")]
    private static partial Regex Word();
    [GeneratedRegex(@"^(?:[A-Za-z]:|%USERPROFILE%|~)[\\/][\w .()\[\]\-\\/%~]{0,256}\z")]
    private static partial Regex PathLike();
    [GeneratedRegex(@"^[\w ,.;:()'\-]{1,200}\z")]
    private static partial Regex Sentence();
}
