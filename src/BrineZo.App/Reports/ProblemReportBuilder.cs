/*
 * Builds a problem report as an in-memory zip: report.json, plus diagnostics, the engine trace,
 * log and crash tails, meter documents and agents when diagnostics are requested. ReportSources
 * supplies every input as a delegate or interface. Wrappers turn failures in some of these
 * delegates into empty or null values. All text goes through one redactor, made after the
 * snapshot's source names are collected. BuildAsync then zips everything and, while the zip
 * exceeds MaxBytes, drops the entry with the lowest TrimOrder and rebuilds report.json to list it
 * as trimmed.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using BrineZo.App.Services;
using BrineZo.Meters;

namespace BrineZo.App.Reports;

/// <summary>The real dependencies the panel supplies. Everything else has a default.</summary>
public sealed class ReportSources
{
    /// <summary>
    /// Read once in BuildAsync only when diagnostics are requested, and again in every zip round
    /// for report.json, where a throw is swallowed.
    /// </summary>
    public required Func<AppSnapshot> Snapshot { get; init; }
    public required Func<IReadOnlyList<string>> EngineTrace { get; init; }
    /// <summary>
    /// Read through Safe, so a throwing delegate or sequence gives an empty list instead of failing
    /// the build.
    /// </summary>
    public required Func<IEnumerable<string>> KnownSecrets { get; init; }
    public string LogFolder { get; init; } = AppLogging.Folder;
    public string VelopackLog { get; init; } = ProblemReportBuilder.DefaultVelopackLog;
    public string CrashFolder { get; init; } = CrashReporter.DefaultFolder;
    public IMeterReportReader Meters { get; init; } = new HttpMeterReportReader();
    public IAgentReportSource Agents { get; init; } = new NoAgentReportSource();
    public TimeProvider Time { get; init; } = TimeProvider.System;
    /// <summary>
    /// Wall-clock now minus the process start time, both local; ProblemReportBuilder turns a throw
    /// here into a null uptime.
    /// </summary>
    public Func<TimeSpan> Uptime { get; init; } = () => DateTime.Now - System.Diagnostics.Process.GetCurrentProcess().StartTime;
    public Func<string?> InstalledChannel { get; init; } = () => null;
    /// <summary>Extra names the redactor hides, besides those found in the sources.</summary>
    public Func<IEnumerable<string>> KnownNames { get; init; } = () => [];
    /// <summary>
    /// Receives the known secrets first and the collected names second.
    /// </summary>
    public Func<IEnumerable<string>, IEnumerable<string>, ReportRedactor> Redactor { get; init; } = ReportRedactor.ForThisPc;
}

/// <summary>
/// Bundles a problem report: the description, diagnostics, recent logs, crash files, the Velopack install log, meter reports,
/// agents and the engine trace.
/// A zip over 5 MB is trimmed, dropping the oldest logs first, then the Velopack log, then crashes. The report, diagnostics and
/// the other entries always stay.
/// </summary>
public sealed partial class ProblemReportBuilder
{
    private readonly ReportSources _source;

    public ProblemReportBuilder(ReportSources sources) => _source = sources;

    public static bool IsEmail(string? text) => text is not null && text.Length <= 254 && EmailPattern().IsMatch(text);

    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes for the whole zip; MaxFileBytes caps each file tail read
    /// by ReadTail.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;
    public const int MaxFileBytes = 4 * 1024 * 1024;
    public const int MaxDescription = 4000;
    /// <summary>
    /// A count of log files kept, not a time window: LogFiles takes the last seven by name.
    /// </summary>
    public const int LogDays = 7;
    public static string DefaultVelopackLog { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineZo", "velopack.log");

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    public async Task<ReportPackage> BuildAsync(ReportRequest request, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // With diagnostics off the snapshot stays null, the whole block below is skipped and the
        // zip holds report.json alone.
        var snapshot = request.IncludeDiagnostics ? _source.Snapshot() : null;

        // Names to redact: the caller's and those found in each source.
        var known = new List<string>(Safe(_source.KnownNames));
        if (snapshot is not null)
        {
            // Each source is sanitized and its names are harvested; both must happen before the
            // redactor is built on the next lines so those names are hidden everywhere.
            var sources = snapshot.Sources.Select(ReportRedactor.ForReport).ToList();
            known.AddRange(sources.SelectMany(c => c.Names));
            snapshot = snapshot with { Sources = sources.Select(c => c.Sanitized).ToList() };
        }

        var redactor = _source.Redactor(Safe(_source.KnownSecrets), known);
        var files = new List<Entry>();
        var now = _source.Time.GetUtcNow();

        var description = request.Description.Trim();
        // The description is trimmed, then cut to 4000 characters; it is redacted later inside
        // ReportJson.
        if (description.Length > MaxDescription) description = description[..MaxDescription];
        var email = request.Email?.Trim();

        if (snapshot is not null)
        {
            files.Add(new Entry("diagnostics.txt", redactor.Redact(Diagnostics.Build(snapshot, AppLogging.Tail(200, _source.LogFolder)))));
            // Lines are joined with \n and given a final newline, so an empty trace becomes a
            // single "\n".
            files.Add(new Entry("engine-trace.txt", redactor.Redact(string.Concat(string.Join("\n", _source.EngineTrace()), "\n"))));

            var logs = LogFiles();
            for (var i = 0; i < logs.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // TrimOrder equals the index in LogFiles' ordinal order, so the first file by name
                // goes first; with three logs they get 0, 1 and 2.
                files.Add(new Entry("logs/" + Path.GetFileName(logs[i]), redactor.Redact(ReadTail(logs[i])), TrimOrder: i));
            }

            // Why an update did or didn't apply.
            if (_source.VelopackLog is { } velopack && File.Exists(velopack))
                files.Add(new Entry("logs/velopack.log", redactor.Redact(ReadTail(velopack)), TrimOrder: logs.Count));

            // Several meters can map to the same safe name, so number the repeats.
            var meterNames = new HashSet<string>(StringComparer.Ordinal);
            foreach (var (meter, document) in await _source.Meters.ReadAsync(snapshot.Meters, ct))
            {
                var name = SafeName(meter);
                // Names failing the pattern all become "meter"; a second one fails Add, so the
                // loop tries "meter-2", then "meter-3", until the set accepts it.
                for (var n = 2; !meterNames.Add(name); n++) name = $"{SafeName(meter)}-{n}";
                files.Add(new Entry("meters/" + name + ".json", redactor.Redact(document.ToJsonString(Indented))));
            }

            if (snapshot.Meters.Count == 0)
                files.Add(new Entry("meters/none.txt", "No claimed meters.\n"));

            // The agent JSON is built with the redactor and then redacted once more as a whole
            // string.
            files.Add(new Entry("agents.json", redactor.Redact(AgentReportJson.Build(_source.Agents, redactor).ToJsonString(Indented))));

            var crashes = new CrashReporter(_source.CrashFolder).Files();
            for (var i = 0; i < crashes.Count; i++)
            {
                // Crashes rank after the Velopack log: with three logs it has 3, and crashes get
                // 4, 5 and so on in the order CrashReporter returns.
                files.Add(new Entry("crash/" + Path.GetFileName(crashes[i]), redactor.Redact(ReadTail(crashes[i])), TrimOrder: logs.Count + 1 + i));
            }
        }

        var trimmed = new List<string>();
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            // report.json is rebuilt each round because its files and trimmed arrays change as
            // entries are dropped.
            var reportJson = ReportJson(description, email, request.IncludeDiagnostics, now, files, trimmed, redactor);

            var entries = new[] { new Entry("report.json", reportJson) }.Concat(files).ToArray();
            var zip = Zip(entries);
            if (zip.Length <= MaxBytes)
            {
                // Lists report.json first, then the surviving entries in the order they were
                // added.
                var attached = new[] { "report.json" }.Concat(files.Select(f => f.Name)).ToList();
                return new ReportPackage(zip, attached, trimmed);
            }

            // Drop the lowest trim order first: oldest logs, then the Velopack log, then crashes.
            if (files.Where(f => f.TrimOrder is not null).MinBy(f => f.TrimOrder) is not { } dropped)
                throw new InvalidOperationException("The report is over 5 MB even without logs.");
            files.Remove(dropped);
            trimmed.Add(dropped.Name);
        }
    }

    public static async Task SaveAsync(ReportPackage package, string path, CancellationToken ct = default) =>
        await File.WriteAllBytesAsync(path, package.Zip, ct);

    public static string Unpack(ReportPackage package, string folder)
    {
        // Whatever the folder already holds is deleted first, so extraction starts empty and no
        // existing file can clash.
        if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        Directory.CreateDirectory(folder);
        using var zip = new ZipArchive(new MemoryStream(package.Zip), ZipArchiveMode.Read);
        zip.ExtractToDirectory(folder);
        return folder;
    }

    private static IEnumerable<string> Safe(Func<IEnumerable<string>> read)
    {
        // ToList forces a lazy sequence inside the try, so an exception raised during enumeration
        // is caught too.
        try { return read().ToList(); }
        catch (Exception) { return []; }
    }

    private string ReportJson(string description, string? email, bool diagnostics, DateTimeOffset now,
                              List<Entry> files, List<string> trimmed, ReportRedactor redactor)
    {
        AppSnapshot? snapshot = null;
        try { snapshot = _source.Snapshot(); } catch (Exception) { }
        var uptime = SafeUptime();
        // Values that can fail come out as null: the channel when the snapshot read throws, uptime
        // when the Uptime delegate throws, and email unless IsEmail accepts it; uptime is
        // truncated, so 90.7 s gives 90.
        return new JsonObject
        {
            ["schema"] = 1,
            ["description"] = redactor.Redact(description),
            ["email"] = IsEmail(email) ? email : null,
            ["appVersion"] = Diagnostics.AppVersion,
            ["channel"] = snapshot?.Settings.App.UpdateChannel.ToString().ToLowerInvariant(),
            ["installedChannel"] = _source.InstalledChannel(),
            ["windows"] = Environment.OSVersion.Version.ToString(),
            ["dotnet"] = Environment.Version.ToString(),
            ["locale"] = System.Globalization.CultureInfo.CurrentCulture.Name,
            ["uiLocale"] = System.Globalization.CultureInfo.CurrentUICulture.Name,
            ["timeZone"] = TimeZoneInfo.Local.Id,
            ["uptimeSeconds"] = uptime is { } u ? (long)u.TotalSeconds : null,
            ["createdAt"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            ["includesDiagnostics"] = diagnostics,
            ["files"] = new JsonArray(files.Select(f => (JsonNode)f.Name).ToArray()),
            ["trimmed"] = new JsonArray(trimmed.Select(f => (JsonNode)f).ToArray()),
        }.ToJsonString(Indented);
    }

    private TimeSpan? SafeUptime()
    {
        try { return _source.Uptime(); }
        catch (Exception) { return null; }
    }

    private List<string> LogFiles()
    {
        try
        {
            // Only files matching brinezo-*.log count; a missing folder or an IO or access error
            // gives an empty list.
            return Directory.Exists(_source.LogFolder)
                ? Directory.GetFiles(_source.LogFolder, "brinezo-*.log")
                           .Order(StringComparer.Ordinal).TakeLast(LogDays).ToList()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>Last <paramref name="maxBytes"/> of a file, starting at a full line.</summary>
    public static string ReadTail(string path, int maxBytes = MaxFileBytes)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var tail = stream.Length > maxBytes;
            // For a 5 MB file and a 4 MB limit, reading starts 1 MB in, usually mid-line and
            // possibly mid-character.
            if (tail) stream.Seek(-maxBytes, SeekOrigin.End);

            using var reader = new StreamReader(stream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            if (!tail) return text;

            // Everything up to the first newline is dropped so the tail starts on a whole line;
            // with no newline the result is the marker alone.
            var cut = text.IndexOf('\n');
            return "[only the last 4 MB]\n" + (cut < 0 ? "" : text[(cut + 1)..]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // An unreadable file becomes a one-line note in its own entry, so the report is still
            // built; other exception types propagate.
            return $"(couldn't read: {e.GetType().Name})\n";
        }
    }

    /// <summary>
    /// Meter names pass only if they are 1–40 lowercase letters, digits or hyphens, which keeps zip
    /// paths to a single plain segment.
    /// </summary>
    private static string SafeName(string name) => FileName().IsMatch(name) ? name : "meter";

    // Anchored with \z rather than $, which would let a trailing newline through.
    [GeneratedRegex(@"^[a-z0-9\-]{1,40}\z")]
    private static partial Regex FileName();

    [GeneratedRegex(@"^[A-Za-z0-9._%+\-]{1,64}@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}\z")]
    private static partial Regex EmailPattern();

    private static byte[] Zip(IEnumerable<Entry> entries)
    {
        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed; disposing at the
        // end of this block writes the central directory, so ToArray must come after it.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in entries)
            {
                // report.json is stored uncompressed; every other entry uses Optimal compression.
                var entry = zip.CreateEntry(file.Name, file.Name == "report.json"
                    ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
                // Every entry gets the same fixed timestamp instead of the file's own time.
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var entryStream = entry.Open();
                entryStream.Write(Encoding.UTF8.GetBytes(file.Text));
            }
        return stream.ToArray();
    }

    /// <summary>
    /// A null TrimOrder marks an entry that trimming never removes; lower numbers are removed
    /// first.
    /// </summary>
    private sealed record Entry(string Name, string Text, int? TrimOrder = null);
}
