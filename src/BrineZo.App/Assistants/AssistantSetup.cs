using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrineZo.App.Plugins;
using BrineZo.Core.Agents;
using BrineZo.Core.Assistants;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Assistants;

/// <summary>
/// Looks after the brinezo MCP entry in Claude Desktop's and Claude Code's settings. Status runs
/// every time the menu is shown, so it only reads the settings file, and reuses its last answer for
/// as long as the file's length, write time and attributes stay the same.
///
/// SetUpAsync adds BrineZo's entry, either by editing the settings file or through Claude Code's
/// <c>claude</c> command. An entry of the same name that pointed somewhere else is only replaced when
/// asked to, and is then kept in a «.brinezo-replaced» file beside the settings, so RemoveAsync can
/// put it back. Removing also deletes that file and the «.brinezo-backup» copy.
/// </summary>
public sealed class AssistantSetup
{
    /// <summary>
    /// The suffix of the side file that holds the entry BrineZo replaced, for putting back on removal.
    /// </summary>
    public const string ReplacedSuffix = ".brinezo-replaced";

    /// <summary>Where SetUpAsync and RemoveAsync give up on a command that hasn't answered.</summary>
    public static readonly TimeSpan CliTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The largest Claude Code settings file that is parsed by default.
    /// </summary>
    public const int ClaudeCodeMaxBytes = 32 * 1024 * 1024;

    /// <summary>
    /// The largest side file with a replaced entry that is read back.
    /// </summary>
    private const int MaxReplacedBytes = 64 * 1024;

    /// <summary>
    /// Desktop's settings are capped at 4 MiB. Code's cap comes from the caller, since Code's file
    /// can grow much larger.
    /// </summary>
    private readonly ConfigFileEditor _desktopFile = new(4 * 1024 * 1024);
    private readonly ConfigFileEditor _codeFile;
    private readonly Func<AssistantPaths> _paths;
    private readonly Func<bool> _desktopRunning;
    private readonly ICommandRunner _runner;
    private readonly Func<string, bool> _exists;
    private readonly string _workingDirectory;
    private readonly ILogger? _log;
    private readonly IReadOnlyList<string> _ourFolders;

    /// <summary>The last answer per settings file, with the stamp of the file it was read from.</summary>
    private readonly Dictionary<string, (long Length, DateTime Time, FileAttributes Attributes, Look Answer)> _looks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards _looks only. The file read in CachedLook runs outside the lock, so two callers can
    /// both read the same file, and the later write wins.
    /// </summary>
    private readonly object _looksLock = new();
    private int _fileReads;

    /// <summary>How many settings files have been read.</summary>
    internal int FileReads => Volatile.Read(ref _fileReads);

    /// <summary>Point both editors at a point where a test can stop a file before a copy-and-replace.</summary>
    internal Action<string>? BeforeReplace
    {
        set { _desktopFile.BeforeReplace = value; _codeFile.BeforeReplace = value; }
    }

    /// <param name="desktopRunning">Whether Claude Desktop is open; it is asked at the moments it matters.</param>
    /// <param name="runner">What's used to run the <c>claude</c> command, which is the way Code's entry
    /// gets changed when Code's command is there.</param>
    /// <param name="installedFolder">Where the installed copy lives.</param>
    /// <param name="claudeCodeMaxBytes">The largest Claude Code settings file that is parsed.</param>
    public AssistantSetup(
        Func<AssistantPaths> paths,
        string mcpExe,
        Func<bool> desktopRunning,
        ICommandRunner runner,
        Func<string, bool>? fileExists = null,
        string? workingDirectory = null,
        ILogger? log = null,
        string? installedFolder = null,
        int claudeCodeMaxBytes = ClaudeCodeMaxBytes)
    {
        _codeFile = new ConfigFileEditor(claudeCodeMaxBytes);
        _paths = paths;
        McpExe = mcpExe;
        _desktopRunning = desktopRunning;
        _runner = runner;
        _exists = fileExists ?? File.Exists;
        // Commands run from local app data by default, so the working folder never depends on
        // where the tray was started.
        _workingDirectory = workingDirectory
            ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _log = log;
        // Both folders count as BrineZo's own, so an entry from the portable copy or the
        // installed copy is treated as ours.
        _ourFolders = new[]
        {
            Path.GetDirectoryName(mcpExe) ?? mcpExe,
            installedFolder ?? FirstPartyPrograms.InstalledFolder,
        };
    }

    /// <summary>The real thing: the profile's own Claude Desktop and Claude Code.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static AssistantSetup ForThisPc(ILogger? log = null) =>
        new(() => AssistantPaths.ForUser(), DefaultExe, ClaudeDesktopProbe.IsRunning,
            new ProcessCommandRunner(), log: log,
            claudeCodeMaxBytes: ClaudeCodeMaxBytes);

    public static string DefaultExe => Path.Combine(AppContext.BaseDirectory, "bm-mcp.exe");

    /// <summary>The full path written into someone's settings file next to <c>"command"</c>.</summary>
    public string McpExe { get; }

    /// <summary>The folders BrineZo takes as its own: the bm-mcp's folder and the installed copy's.</summary>
    public IReadOnlyList<string> OurFolders => _ourFolders;

    /// <summary>What's there for one app now. Cheap: it reads a file and nothing else.</summary>
    public AssistantStatus Status(AssistantApp app)
    {
        try
        {
            var paths = _paths();
            if (app == AssistantApp.ClaudeDesktop)
            {
                if (!paths.DesktopInstalled || paths.DesktopConfigs.Count == 0)
                    return new AssistantStatus(app, AssistantSetupState.NotInstalled, false);
                // DesktopRunning is asked after the file read, so the menu sees the app's state as
                // of now.
                return StatusOf(app, _desktopFile, paths.DesktopConfigs[0], true) with
                {
                    DesktopRunning = _desktopRunning(),
                };
            }

            if (!paths.ClaudeCodeInstalled)
                return new AssistantStatus(app, AssistantSetupState.NotInstalled, false);
            var code = StatusOf(app, _codeFile, paths.ClaudeCodeConfig, true);
            // A file too big to read can still be set up through Claude Code's own command.
            return code.TooLarge && paths.ClaudeCli != null ? code with { CliCanSetUp = true } : code;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning("Reading {App}'s MCP settings: {Error}", app, ex.GetType().Name);
            return new AssistantStatus(app, AssistantSetupState.Unreadable, false);
        }
    }

    /// <summary>
    /// The state of one app's settings file. With <paramref name="cached"/>, the last answer is used
    /// while the file hasn't changed.
    /// </summary>
    private AssistantStatus StatusOf(
        AssistantApp app, ConfigFileEditor file, string path, bool cached = false)
    {
        // Status passes cached = true. Set-up and removal read fresh, so they never act on a stale
        // answer.
        var look = cached ? CachedLook(file, path) : ReadLook(file, path);
        if (look.State == ConfigReadState.Missing)
            return new AssistantStatus(app, AssistantSetupState.NotSetUp, false);
        // Odd means the brinezo entry was found but McpEntries.Find threw InvalidDataException.
        // It counts as Unreadable, not as missing, so set-up won't write over it.
        if (look.State != ConfigReadState.Ok || look.Odd)
            return new AssistantStatus(app, AssistantSetupState.Unreadable, false, null, false,
                look.State == ConfigReadState.TooLarge);

        return look.Kind switch
        {
            McpEntryKind.None => new AssistantStatus(app, AssistantSetupState.NotSetUp, false),
            McpEntryKind.Other => new AssistantStatus(app, AssistantSetupState.OtherServer, false,
                SafeFileName(look.Command)),
            _ => _exists(look.Command!)
                ? new AssistantStatus(app, AssistantSetupState.SetUp, false, null,
                    McpEntries.SamePath(look.Command!, McpExe))
                : new AssistantStatus(app, AssistantSetupState.ExeMissing, false),
        };
    }

    /// <summary>One read of the settings file, and what this app thinks of it.</summary>
    private Look ReadLook(ConfigFileEditor file, string path)
    {
        Interlocked.Increment(ref _fileReads);
        var read = ConfigFileEditor.Inspect(path, file.Limit);
        if (read.State != ConfigReadState.Ok)
            return new Look(read.State, McpEntryKind.None, null, false);
        try
        {
            var (kind, command) = McpEntries.Find(read.Root!, _ourFolders);
            return new Look(read.State, kind, command, false);
        }
        catch (InvalidDataException)
        {
            return new Look(read.State, McpEntryKind.None, null, true);
        }
    }

    /// <summary>
    /// The kept answer for the file's current stamp (length, last write, attributes); when the stamp
    /// has changed, or the file isn't there, the file is read again.
    /// </summary>
    private Look CachedLook(ConfigFileEditor file, string path)
    {
        FileInfo info;
        (long Length, DateTime Time, FileAttributes Attributes) stamp;
        try
        {
            info = new FileInfo(path);
            // A missing file is not cached, so an entry that shows up later is seen on the next
            // menu.
            if (!info.Exists) return ReadLook(file, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // When the file can't be stat'ed there is no stamp to key on, so the file is read
            // without caching.
            return ReadLook(file, path);
        }
        stamp = (info.Length, info.LastWriteTimeUtc, info.Attributes);

        // The cached answer is used only when length, last write time and attributes all match the
        // stamp taken before the read. A write that changes none of the three keeps the old
        // answer.
        lock (_looksLock)
            if (_looks.TryGetValue(path, out var kept) &&
                kept.Length == stamp.Length && kept.Time == stamp.Time && kept.Attributes == stamp.Attributes)
                return kept.Answer;

        // The stamp is taken before this read. If the file changes in between, the newer contents
        // are stored under the older stamp, and the next call sees a different stamp and reads
        // again.
        var read = ReadLook(file, path);
        lock (_looksLock)
        {
            _looks[path] = (stamp.Length, stamp.Time, stamp.Attributes, read);
        }
        return read;
    }

    /// <summary>
    /// Add BrineZo's entry; with <paramref name="replace"/>, an entry of the same name that points
    /// elsewhere is replaced. Returns what it did.
    /// </summary>
    public async Task<AssistantResult> SetUpAsync(AssistantApp app, bool replace = false, CancellationToken ct = default)
    {
        try
        {
            var paths = _paths();
            return app == AssistantApp.ClaudeDesktop
                ? SetUpDesktop(paths, replace)
                : await SetUpCodeAsync(paths, replace, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            _log?.LogWarning("Set up {App}: {Error}", app, ex.GetType().Name);
            return AssistantResult.Failed;
        }
    }

    public async Task<AssistantResult> RemoveAsync(AssistantApp app, CancellationToken ct = default)
    {
        try
        {
            var paths = _paths();
            return app == AssistantApp.ClaudeDesktop
                ? RemoveDesktop(paths, null)
                : await RemoveCodeAsync(paths, ct);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
        {
            _log?.LogWarning("Remove {App}: {Error}", app, ex.GetType().Name);
            return AssistantResult.Failed;
        }
    }

    private AssistantResult SetUpDesktop(AssistantPaths paths, bool replace)
    {
        if (!paths.DesktopInstalled || paths.DesktopConfigs.Count == 0)
            return AssistantResult.NotInstalled;
        if (_desktopRunning())
            return AssistantResult.DesktopRunning;

        // Create the settings folder when it isn't there yet.
        if (paths.DesktopFolderToCreate != null)
            Directory.CreateDirectory(paths.DesktopFolderToCreate);
        var file = _desktopFile;
        var config = paths.DesktopConfigs[0];
        var before = StatusOf(AssistantApp.ClaudeDesktop, file, config);
        if (before.State == AssistantSetupState.Unreadable)
            return AssistantResult.Unreadable;
        if (before.State == AssistantSetupState.OtherServer && !replace)
            return AssistantResult.OtherServer;

        var result = InstallByFile(file, config, McpEntryStyle.ClaudeDesktop, replace);
        _log?.LogInformation("Set up Claude Desktop: {Result}", result);
        return result;
    }

    private AssistantResult InstallByFile(
        ConfigFileEditor file, string path, McpEntryStyle style, bool replace)
    {
        JsonNode? replaced = null;
        // The edit callback can run more than once, so replaced is cleared on each call. Only the
        // entry from the run that was written is kept.
        var result = file.Edit(path, root =>
        {
            replaced = null;
            return McpEntries.Install(root, McpExe, style, replace, _ourFolders, entry => replaced = entry);
        }, true);
        // The entry BrineZo pushed aside goes into a sibling file, so removing puts
        // someone's setup back rather than just dropping it.
        if (result == EditResult.Changed && replaced != null)
            KeepAside(path, replaced);
        return FromEdit(result);
    }

    /// <param name="onlyAt">If not null: only an entry pointing at this path is removed.</param>
    private AssistantResult RemoveDesktop(AssistantPaths paths, string? onlyAt)
    {
        if (!paths.DesktopInstalled || paths.DesktopConfigs.Count == 0)
            return AssistantResult.NotInstalled;
        if (_desktopRunning())
            return AssistantResult.DesktopRunning;

        AssistantResult answer = AssistantResult.AlreadyDone;
        // Every Desktop config is cleaned, but only the first one's result is reported, because
        // the first is the one set-up writes to.
        for (int i = 0; i < paths.DesktopConfigs.Count; i++)
        {
            var result = RemoveByFile(_desktopFile, paths.DesktopConfigs[i], onlyAt);
            if (i == 0) answer = result;
        }
        _log?.LogInformation("Remove from Claude Desktop: {Result}", answer);
        return answer;
    }

    /// <param name="onlyAt">If not null: take the entry out only when it points here; a name
    /// pointing at some other file is left alone.</param>
    private AssistantResult RemoveByFile(ConfigFileEditor file, string path, string? onlyAt)
    {
        // Read before the edit, so RemoveOurs can put the replaced entry back into the same write.
        var replaced = ReadKeptAside(path);
        var result = file.Edit(path, root => McpEntries.RemoveOurs(root, _ourFolders, onlyAt, replaced), false);
        if (result != EditResult.Changed && result != EditResult.Unchanged)
            return FromEdit(result);
        // Side files are deleted only after a real change. An Unchanged file keeps its kept-aside
        // entry for a later removal.
        if (result == EditResult.Changed)
            DeleteSideFiles(path);
        // Restored when a kept-aside entry existed when removal began. This does not check whether
        // RemoveOurs actually used it.
        return result == EditResult.Unchanged ? AssistantResult.AlreadyDone
            : replaced != null ? AssistantResult.Restored : AssistantResult.Done;
    }

    private async Task<AssistantResult> SetUpCodeAsync(AssistantPaths paths, bool replace, CancellationToken ct)
    {
        if (!paths.ClaudeCodeInstalled)
            return AssistantResult.NotInstalled;
        var file = _codeFile;
        var config = paths.ClaudeCodeConfig;
        var before = StatusOf(AssistantApp.ClaudeCode, file, config);

        // Too big for the file editor: Claude Code's own command does the change instead.
        if (before.TooLarge)
            return paths.ClaudeCli is { } tooLargeCli
                ? await SetUpTooLargeAsync(tooLargeCli, ct)
                : AssistantResult.Unreadable;

        // SetUp that points at another bm-mcp, or ExeMissing, falls through, and the file is
        // rewritten to point at McpExe.
        switch (before.State)
        {
            case AssistantSetupState.Unreadable:
                return AssistantResult.Unreadable;
            case AssistantSetupState.OtherServer when !replace:
                return AssistantResult.OtherServer;
            case AssistantSetupState.SetUp when before.PointsHere:
                return AssistantResult.AlreadyDone;
        }

        // With no entry yet, Claude Code's own command adds it.
        if (before.State == AssistantSetupState.NotSetUp && paths.ClaudeCli is { } cli)
        {
            var code = await RunCliAsync(
                cli, ["mcp", "add", "--transport", "stdio", "--scope", "user", "brinezo", "--", McpExe], ct);
            // The exit code is not trusted. Success is judged by reading the file again.
            var after = StatusOf(AssistantApp.ClaudeCode, file, config);
            if (after.State == AssistantSetupState.SetUp && after.PointsHere)
            {
                _log?.LogInformation("Set up Claude Code with its claude command");
                return AssistantResult.Done;
            }
            _log?.LogInformation(
                "claude mcp add didn't set it up (exit {Exit}); editing .claude.json instead", code);
            // When the command left an entry that isn't ours, or made the file unreadable, the
            // code stops rather than edit over it.
            if (after.State != AssistantSetupState.NotSetUp)
                return after.State == AssistantSetupState.Unreadable
                    ? AssistantResult.Unreadable
                    : AssistantResult.Failed;
        }

        // Otherwise the file is edited directly.
        if (!Directory.Exists(Path.GetDirectoryName(config)))
            return AssistantResult.NotInstalled;
        var result = InstallByFile(file, config, McpEntryStyle.ClaudeCode, replace);
        _log?.LogInformation("Set up Claude Code (.claude.json): {Result}", result);
        return result;
    }

    private async Task<AssistantResult> SetUpTooLargeAsync(string cli, CancellationToken ct)
    {
        string[] get = ["mcp", "get", "brinezo"];
        // Exit 0: an entry of that name is there already, and whose it is can't be told from an
        // unreadable file. A negative answer: the command couldn't be run.
        var exists = await RunCliAsync(cli, get, ct);
        // An existing entry that can't be inspected is never replaced, whatever the replace flag
        // says.
        if (exists == 0)
            return AssistantResult.Unreadable;
        if (exists < 0)
            return AssistantResult.Failed;

        // The add's exit code is ignored. A second get decides the result.
        await RunCliAsync(cli, ["mcp", "add", "--transport", "stdio", "--scope", "user", "brinezo", "--", McpExe], ct);
        bool ok = await RunCliAsync(cli, get, ct) == 0;
        _log?.LogInformation(
            "Set up Claude Code with its claude command (.claude.json too big to read): {Done}", ok);
        return ok ? AssistantResult.Done : AssistantResult.Failed;
    }

    private async Task<AssistantResult> RemoveCodeAsync(AssistantPaths paths, CancellationToken ct)
    {
        if (!paths.ClaudeCodeInstalled)
            return AssistantResult.NotInstalled;
        var file = _codeFile;
        var config = paths.ClaudeCodeConfig;
        var before = StatusOf(AssistantApp.ClaudeCode, file, config);
        if (before.State == AssistantSetupState.Unreadable)
            return AssistantResult.Unreadable;
        // ExeMissing falls here as AlreadyDone. Only SetUp and OtherServer carry on.
        if (before.State is not (AssistantSetupState.SetUp or AssistantSetupState.OtherServer))
            return AssistantResult.AlreadyDone;

        if (paths.ClaudeCli is { } cli)
        {
            // The command removes the entry whoever owns it and can't put a replaced entry back,
            // so another server's entry, or one kept aside, has the file edited directly.
            if (before.State == AssistantSetupState.SetUp && ReadKeptAside(config) == null)
            {
                var code = await RunCliAsync(cli, ["mcp", "remove", "--scope", "user", "brinezo"], ct);
                // Success means the file now shows no entry. Otherwise the file path below gets
                // its turn.
                if (StatusOf(AssistantApp.ClaudeCode, file, config).State == AssistantSetupState.NotSetUp)
                {
                    DeleteSideFiles(config);
                    _log?.LogInformation("Removed from Claude Code with its claude command");
                    return AssistantResult.Done;
                }
                _log?.LogInformation(
                    "claude mcp remove left the entry (exit {Exit}); editing .claude.json instead", code);
            }
        }
        var result = RemoveByFile(file, config, null);
        _log?.LogInformation("Remove from Claude Code (.claude.json): {Result}", result);
        return result;
    }

    /// <summary>
    /// Sets the entry up again in each app whose entry points at a bm-mcp that is gone, when this
    /// one is there (and Claude Desktop isn't running). Returns the apps that were repaired.
    /// </summary>
    public async Task<IReadOnlyList<AssistantApp>> RepairAsync(CancellationToken ct = default)
    {
        var repaired = new List<AssistantApp>();
        foreach (var app in new[] { AssistantApp.ClaudeDesktop, AssistantApp.ClaudeCode })
        {
            var status = Status(app);
            if (status.State != AssistantSetupState.ExeMissing)
                continue;
            if (app == AssistantApp.ClaudeDesktop && status.DesktopRunning)
                continue;
            // Repair needs our own program to be on disk. Without it, pointing the entry here
            // would only move the break.
            if (!_exists(McpExe))
                continue;
            // The replace flag is false, and ExeMissing means the entry is ours, so repair never
            // takes over someone else's entry.
            if (await SetUpAsync(app, false, ct) == AssistantResult.Done)
                repaired.Add(app);
        }
        return repaired;
    }

    /// <summary>
    /// Uninstall path: removes the entries that point at this bm-mcp from both apps' settings files,
    /// putting back what was replaced.
    /// </summary>
    public void RemoveForUninstall()
    {
        // Outside the try, so a failure while finding paths reaches RemoveOnUninstall's catch.
        var paths = _paths();
        try
        {
            if (paths.ClaudeCodeInstalled)
                RemoveByFile(_codeFile, paths.ClaudeCodeConfig, McpExe);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning("Uninstall: Claude Code's MCP entry: {Error}", ex.GetType().Name);
        }
        try
        {
            // Runs even when Code's removal failed. Each app is handled on its own.
            if (RemoveDesktop(paths, McpExe) == AssistantResult.DesktopRunning)
                _log?.LogWarning(
                    "Uninstall: Claude Desktop is running, so its brinezo entry stays (remove it by hand)");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log?.LogWarning("Uninstall: Claude Desktop's MCP entry: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>What the uninstaller runs; it never throws.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static void RemoveOnUninstall()
    {
        try
        {
            ForThisPc().RemoveForUninstall();
        }
        catch (Exception) { }
    }

    /// <summary>The entry kept aside when setting up replaced someone else's, or null.</summary>
    public static JsonNode? ReadKeptAside(string config)
    {
        try
        {
            var file = new FileInfo(config + ReplacedSuffix);
            // KeepAside never writes a link, so a link or an oversized file here isn't ours.
            if (!file.Exists || file.LinkTarget != null
                || file.Attributes.HasFlag(FileAttributes.ReparsePoint) || file.Length > MaxReplacedBytes)
                return null;
            var bytes = File.ReadAllBytes(file.FullName);
            // A duplicate key makes the parse throw, and the catch turns that into null. Anything
            // other than a JSON object is also null.
            var options = new JsonDocumentOptions { MaxDepth = 32, AllowDuplicateProperties = false };
            return JsonNode.Parse(bytes, documentOptions: options) is JsonObject entry ? entry : null;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException or InvalidOperationException)
        {
            return null;
        }
    }

    private void KeepAside(string config, JsonNode entry)
    {
        // Write once: an entry kept aside earlier is never overwritten.
        var part = config + ReplacedSuffix;
        try
        {
            var check = new FileInfo(part);
            // The check runs before CreateNew so a dangling link is left alone. CreateNew still
            // throws when the file shows up in between, which the catch logs.
            if (check.Exists || check.LinkTarget != null)
                return;
            using var stream = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(Encoding.UTF8.GetBytes(entry.ToJsonString()));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // BrineZo's own entry still goes in without it.
            _log?.LogWarning("Couldn't keep the replaced brinezo entry aside: {Error}", ex.GetType().Name);
        }
    }

    /// <summary>
    /// Deletes the backup and the kept-aside entry beside a settings file, skipping links.
    /// </summary>
    private void DeleteSideFiles(string config)
    {
        foreach (var path in new[] { config + ".brinezo-backup", config + ReplacedSuffix })
        {
            try
            {
                var file = new FileInfo(path);
                // A link is left in place so the delete can only ever hit a real side file.
                if (file.Exists && file.LinkTarget == null && !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    file.Delete();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _log?.LogWarning("Couldn't delete {File}: {Error}", Path.GetFileName(path), ex.GetType().Name);
            }
        }
    }

    /// <returns>The command's exit code, or -1 when it timed out or couldn't be run.</returns>
    private async Task<int> RunCliAsync(string cli, IReadOnlyList<string> arguments, CancellationToken ct)
    {
        try
        {
            var result = await _runner.RunAsync(cli, arguments, _workingDirectory, CliTimeout, true, ct);
            // A timeout maps to -1, the same as a command that couldn't start. Callers treat a
            // negative value as "not run".
            return result.TimedOut ? -1 : result.ExitCode;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return -1;
        }
    }

    /// <summary>
    /// Unparseable (not JSON, or not an object) and TooLarge count as Unreadable, so the menu
    /// reports the file rather than a failure.
    /// </summary>
    private static AssistantResult FromEdit(EditResult result) => result switch
    {
        EditResult.Changed => AssistantResult.Done,
        EditResult.Unchanged  => AssistantResult.AlreadyDone,
        EditResult.TooLarge or EditResult.Unparseable  => AssistantResult.Unreadable,
        EditResult.Conflict  => AssistantResult.Conflict,
        _  => AssistantResult.Failed,
    };

    /// <summary>The file name of the command's program, for showing; null when there's none or it's
    /// longer than 64 characters.</summary>
    private static string? SafeFileName(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return null;
        try
        {
            // The name is trimmed so a command padded with spaces still shows its file name.
            var name = Path.GetFileName(command.Trim());
            // A name over 64 characters is dropped rather than cut short, so the menu shows
            // nothing.
            return name.Length is > 0 and <= 64 ? name : null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>What reading one settings file came out as, and - when it was fine - what the
    /// brinezo entry's command is.</summary>
    private sealed record Look(
        ConfigReadState State, McpEntryKind Kind, string? Command, bool Odd);

    /// <summary>
    /// A runner that runs nothing: every command answers with exit code -1.
    /// </summary>
    private sealed class NoRunner : ICommandRunner
    {
        public Task<CommandResult> RunAsync(
            string fileName, IReadOnlyList<string> arguments, string? workingDirectory, TimeSpan timeout,
            bool killTree = true, CancellationToken ct = default)
            => Task.FromResult(new CommandResult(-1, "", false));

        public void Launch(string fileName, IReadOnlyList<string> arguments)
        {
        }
    }

    /// <summary>Nothing: Status answers NotInstalled and the commands do nothing.</summary>
    public static AssistantSetup None { get; } = new(
        () => AssistantPaths.None, Path.Combine(Path.GetTempPath(), "bm-mcp.exe"), () => false,
        new NoRunner(),
        _ => false, log: null);
}
