using System.Reflection;
using System.Text;
using BrineZo.Core.Settings;

namespace BrineZo.App.Services;

/// <summary>What gets pasted when something is wrong, or copied with Debug details: the version, the system, what each source last said, the settings and the log. The whole text is redacted before it is returned.</summary>
public static class Diagnostics
{
    /// <summary>The informational version without its build metadata, or else the assembly version.</summary>
    public static string AppVersion =>
        typeof(Diagnostics).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion?
        .Split('+')[0] ?? typeof(Diagnostics).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The log lines are included verbatim and only redacted as part of the whole text, so anything
    /// Redact does not match passes through.
    /// </summary>
    public static string Build(AppSnapshot snapshot, IReadOnlyList<string> logLines)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"BrineZo {AppVersion}");
        sb.AppendLine($"Windows {Environment.OSVersion.Version} · .NET {Environment.Version}");
        // Formatted without conversion, so the "UTC" label is only right if snapshot.At is already
        // in UTC.
        sb.AppendLine($"Generated {snapshot.At:yyyy-MM-dd HH:mm:ss} UTC");
        sb.AppendLine();
        sb.AppendLine($"Showing: {Words.Name(snapshot.Why.Shown)} ({snapshot.Why.Mode})" + (snapshot.Night.Active ? $" · night schedule: {snapshot.Night.Action}" : ""));
        sb.AppendLine("Meters:");
        foreach (var m in snapshot.Meters)
            sb.AppendLine($"  {m.Label} · {m.Edition} · {Words.LinkText(m)} · {Words.ConnectionText(m)} · WLED {m.Version ?? "?"} · look {Words.PresetsText(m.PresetsUpToDate)}");
        // Written after the loop, so "none" appears only when there were no meters.
        if (snapshot.Meters.Count == 0) sb.AppendLine("  none");
        sb.AppendLine("Sources:");
        foreach (var s in snapshot.Sources)
            sb.AppendLine($"  {s.Kind}: {s.Health} · {s.Detail}{(s.Problem is null ? "" : " · " + s.Problem)}");
        sb.AppendLine();
        sb.AppendLine("Settings:");
        sb.AppendLine(SettingsJson.Serialize(snapshot.Settings));
        sb.AppendLine();
        sb.AppendLine($"Last {logLines.Count} log lines:");
        foreach (var line in logLines) sb.AppendLine(line);
        // Redaction runs once, over the finished text, so settings JSON and source details are
        // covered as well as the log.
        return AppLogging.Redact(sb.ToString());
    }
}
