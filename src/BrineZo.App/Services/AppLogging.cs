using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace BrineZo.App.Services;

/// <summary>
/// The program's log: one file a day (brinezo-yyyyMMdd.log, the last 7 kept) written by Serilog's
/// file sink, read back for diagnostics and problem reports. Nothing here sends it anywhere.
/// </summary>
public static partial class AppLogging
{
    private const int KeptDays = 7;

    /// <summary>%LOCALAPPDATA%\BrineZo\logs.</summary>
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "BrineZo", "logs");

    /// <summary>Points Serilog's static logger, which the host's AddSerilog uses, at the daily file.</summary>
    public static void Configure(string? folder = null)
    {
        // Shared, so the report builder and Tail can read the file while it is being written.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(folder ?? Folder, "brinezo-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: KeptDays,
                shared: true,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }

    /// <summary>The last <paramref name="lines"/> lines of the newest log files, oldest first.
    /// Empty when there is no log yet or it can't be read.</summary>
    public static IReadOnlyList<string> Tail(int lines = 200, string? folder = null)
    {
        var result = new List<string>();
        try
        {
            var dir = folder ?? Folder;
            if (!Directory.Exists(dir)) return result;
            // Newest file first; older days are read only while lines are still missing.
            foreach (var file in Directory.GetFiles(dir, "brinezo-*.log").Order(StringComparer.Ordinal).Reverse())
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream, Encoding.UTF8);
                var day = new List<string>();
                while (reader.ReadLine() is { } line) day.Add(line);
                result.InsertRange(0, day.TakeLast(lines - result.Count));
                if (result.Count >= lines) break;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A log that can't be read leaves the lines read so far.
        }
        return result;
    }

    /// <summary>
    /// Text with what identifies a person or unlocks an account taken out: e-mail addresses,
    /// bearer tokens, the path and query of web addresses (calendar links carry their key there)
    /// and user folders.
    /// </summary>
    public static string Redact(string text)
    {
        var output = Email().Replace(text, "[email]");
        output = Bearer().Replace(output, "${lead}[hidden]");
        output = UrlTail().Replace(output, "${head}/[hidden]");
        return UserFolder().Replace(output, "${root}[user]");
    }

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}")]
    private static partial Regex Email();

    [GeneratedRegex(@"(?<lead>\bBearer\s+)[A-Za-z0-9._~+/=\-]+", RegexOptions.IgnoreCase)]
    private static partial Regex Bearer();

    [GeneratedRegex(@"(?<head>\b(?:https?|webcal|wss?)://[^/\s""'<>?#]+)[/?#][^\s""'<>]*", RegexOptions.IgnoreCase)]
    private static partial Regex UrlTail();

    [GeneratedRegex(@"(?<root>\b[A-Za-z]:(?:\\\\|\\|/)Users(?:\\\\|\\|/)|/home/)[^\\/\s""'<>|:*?]+", RegexOptions.IgnoreCase)]
    private static partial Regex UserFolder();
}
