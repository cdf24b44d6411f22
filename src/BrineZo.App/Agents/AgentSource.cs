using BrineZo.Core;
using BrineZo.Core.Agents;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Logging;

namespace BrineZo.App.Agents;

/// <summary>
/// Feeds the Agents source (what AI tools are doing): a watch over the agents folder, a timer
/// that re-reads it, and upkeep of each tool's hooks (connect, disconnect, repair). One check runs
/// at a time (timer, watcher, connect/disconnect, settings), which keeps the last-seen stamps and
/// the Claude file count consistent.
/// </summary>
public sealed partial class AgentSource : IStatusSource, IAsyncDisposable, ISettingsAware
{
    /// <summary>How often the agents folder is re-read.</summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    /// <summary>How often the hooks are re-read and Claude's session files recounted.</summary>
    public static readonly TimeSpan SlowInterval = TimeSpan.FromSeconds(10);

    readonly TimeProvider _time;
    readonly ILogger _log;
    readonly Func<string, bool> _helperExists;
    const string SeenFileName = "seen.txt";

    FileSystemWatcher? _watcher;
    ITimer? _poll;
    int _fileSessions;
    readonly object _lock = new();
    readonly object _scanLock = new();

    readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    readonly Dictionary<string, DateTimeOffset> _since = new(StringComparer.Ordinal);
    readonly Dictionary<string, HookStatus> _hookStatus = new();
    AppSettings _settings = new();
    DateTimeOffset _lastSlow = DateTimeOffset.MinValue;
    string _lastReport = "";

    public AgentSource(AgentPaths paths, string helperPath, bool installedCopy,
                       TimeProvider? time = null, ILogger? log = null,
                       Func<string, bool>? helperExists = null, ConfigFileEditor? editor = null)
    {
        Paths = paths;
        Hooks = new AgentHooks(paths, editor);
        HelperPath = helperPath;
        InstalledCopy = installedCopy;
        _time = time ?? TimeProvider.System;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _helperExists = helperExists ?? File.Exists;
        State = new SourceState(SourceKind.Agents, SourceHealth.Ok, AgentSummary.None.Detail);
        LoadSeen();
    }

    public SourceKind Kind => SourceKind.Agents;
    public SourceState State { get; private set; }
    public AgentSummary Summary { get; private set; } = AgentSummary.None;
    public AgentPaths Paths { get; }
    public AgentHooks Hooks { get; }
    /// <summary>The helper the hooks point at.</summary>
    public string HelperPath { get; }
    /// <summary>Whether this instance is an installed build (not a development one).</summary>
    public bool InstalledCopy { get; }
    /// <summary>Whether the helper the hooks would use actually exists.</summary>
    public bool HelperExists => _helperExists(HelperPath);

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;
    public event Action<SourceState>? StateChanged;
    /// <summary>Something observable changed, beyond the signals: a tool was heard from,
    /// the summary or Claude's file count moved, or a hook's state flipped.</summary>
    public event Action? Changed;

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Clearing the last key makes the first check after a start re-send any non-empty
            // signals.
            _lastReport = "";
            TryCreateFolder();
            // The ??= lets StartAsync run twice without creating a second watcher or timer.
            _watcher ??= Watch();
            // Ticks use wait: false, so a tick that lands during a scan is skipped, not queued.
            _poll ??= _time.CreateTimer(
                _ => Check(wait: false),
                null, PollInterval, PollInterval);
        }
        // Runs outside _lock, and slow, so hooks and Claude's files are read at once rather than
        // after the first tick.
        Check(slow: true);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // A scan that is running finishes first, so it can't write its summary after this clears it.
        lock (_scanLock) lock (_lock)
        {
            _watcher?.Dispose(); _watcher = null;
            _poll?.Dispose(); _poll = null;
            Summary = AgentSummary.None;
        }
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    public void SettingsChanged(AppSettings settings)
    {
        var before = _settings.Sources.Agents;
        _settings = settings;
        // Only runs while started (a timer exists), and only when the Agents section differs from
        // the previous one.
        if (_poll != null && !Equals(before, settings.Sources.Agents)) Check(slow: true);
    }

    /// <summary>Whether a session from this tool has been heard from since it was last forgotten.</summary>
    public bool HasHeardFrom(string tool)
    {
        lock (_seen) return _seen.Contains(tool);
    }

    /// <summary>The tool's connection as shown: the chosen mode, or Hooks where brinezo's
    /// hooks are current, or ours and heard from.</summary>
    public AgentConnection Connection(AgentsSection agents, string tool)
    {
        var mode = AgentSettings.Mode(agents, tool);
        // A chosen Hooks always wins. Otherwise current hooks show as Hooks whatever the
        // mode, and hooks that are ours only once the tool has been heard from.
        if (mode == AgentConnection.Hooks) return mode;
        return HookStatus(tool) switch
        {
            BrineZo.Core.Agents.HookStatus.Connected => AgentConnection.Hooks,
            BrineZo.Core.Agents.HookStatus.Stale => HasHeardFrom(tool) ? AgentConnection.Hooks : mode,
            _ => mode,
        };
    }

    /// <summary>The cached state of a tool's hooks, read on first ask.</summary>
    public HookStatus HookStatus(string tool)
    {
        // The lock is released before the read, so two first callers may both read the hooks. The
        // later write stays cached.
        lock (_hookStatus)
            if (_hookStatus.TryGetValue(tool, out var known)) return known;
        return RefreshHooks(tool);
    }

    /// <summary>Re-reads a tool's hooks and caches their state.</summary>
    public HookStatus RefreshHooks(string tool)
    {
        HookStatus status;
        try { status = Hooks.Status(tool, HelperPath); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reading {Tool}'s hooks failed", tool);
            status = BrineZo.Core.Agents.HookStatus.Unreadable;
        }
        lock (_hookStatus) _hookStatus[tool] = status;
        return status;
    }

    /// <summary>Writes brinezo's hooks for a tool.</summary>
    public ConnectResult Connect(string tool)
    {
        ConnectResult result;
        try { result = Hooks.Connect(tool, HelperPath); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Connect {Tool} failed", tool);
            result = new ConnectResult(EditResult.Failed);
        }
        _log.LogInformation("Connect {Tool}: {Result}{Problem}{Dev}", tool, result.Edit,
            result.Problem == HookProblem.None ? "" : $" ({result.Problem})",
            InstalledCopy ? "" : " (development build: hooks point at this build)");
        // the tool is heard afresh: sessions from before the hooks went in don't count
        if (result.Edit == EditResult.Changed) Forget(tool);
        RefreshHooks(tool);
        Changed?.Invoke();
        return result;
    }

    public DisconnectResult Disconnect(string tool)
    {
        DisconnectResult result;
        try { result = Hooks.Disconnect(tool); }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Disconnect {Tool} failed", tool);
            result = new DisconnectResult(EditResult.Failed, false);
        }
        _log.LogInformation("Disconnect {Tool}: {Result}{Moved}", tool, result.Edit,
            result.MovedOthers ? " (the user's own entries moved up)" : "");
        if (result.Ok)
        {
            // After a successful disconnect the tool is no longer heard from, and earlier sessions
            // stop counting.
            Forget(tool);
        }
        RefreshHooks(tool);
        Changed?.Invoke();
        return result;
    }

    /// <summary>Repairs the hooks of the tools set to Hooks; returns the tools whose
    /// agent is gone.</summary>
    public IReadOnlyList<string> Repair(AppSettings settings)
    {
        var failed = new List<string>();
        foreach (var tool in AgentHooks.Tools)
        {
            if (AgentSettings.Mode(settings.Sources.Agents, tool) != AgentConnection.Hooks) continue;
            RepairResult r;
            try { r = Hooks.Repair(tool, HelperPath, InstalledCopy); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Repairing {Tool}'s hooks failed", tool);
                // A repair that throws is logged and skipped. It isn't listed as gone, and its
                // cached status isn't refreshed.
                continue;
            }
            if (r != RepairResult.NothingToDo)
                _log.LogInformation("Hooks for {Tool}: {Result}{Dev}", tool, r, InstalledCopy ? "" : " (development build)");
            // A fixed hook starts the tool afresh, as in Connect.
            if (r == RepairResult.Repaired) Forget(tool);
            else if (r == RepairResult.Gone) failed.Add(tool);
            RefreshHooks(tool);
        }
        return failed;
    }

    /// <summary>One scan at a time. With <paramref name="wait"/> false (timer and watcher) the scan
    /// is skipped while another runs; true waits for it. <paramref name="slow"/> also re-reads every
    /// hook and recounts Claude's session files.</summary>
    public void Check(bool slow = false, bool wait = true)
    {
        // Timer and watcher calls drop out while a scan runs, so bursts of file events don't pile
        // up. Explicit callers block, so their scan always happens.
        if (wait) Monitor.Enter(_scanLock);
        else if (!Monitor.TryEnter(_scanLock)) return;
        // The try starts only after the lock is held, so the finally never exits a lock that was
        // not taken.
        try
        {
        var now = _time.GetUtcNow();
        var agents = _settings.Sources.Agents;
        var changed = false;

        // _lastSlow starts at MinValue, so the first check always takes the slow path. After that,
        // with 2 s polls and a 10 s slow interval, roughly every fifth poll does.
        if (slow || now - _lastSlow >= SlowInterval)
        {
            _lastSlow = now;
            // every tool's hooks, so the cache picks up changes made elsewhere
            foreach (var tool in AgentHooks.Tools)
            {
                // Stands in for "never read", so a tool's first refresh counts as a change, as
                // long as no status has the value -1.
                const HookStatus Unread = (HookStatus)(-1);
                HookStatus before;
                lock (_hookStatus) before = _hookStatus.GetValueOrDefault(tool, Unread);
                changed |= RefreshHooks(tool) != before;
            }

            // While Claude's hooks count as connected, its file count is held at 0, so hook
            // sessions and session files aren't counted twice.
            var claudeFiles = Connection(agents, AgentProtocol.ClaudeTool) == AgentConnection.Hooks ? 0
                : ClaudeSessionFiles.CountWorking(Paths.ClaudeFolder, now);
            changed |= claudeFiles != _fileSessions;
            _fileSessions = claudeFiles;
        }

        // Sessions last updated before a tool was forgotten are dropped. A session stamped exactly
        // at the floor still counts.
        var sessions = AgentFolder.Read(Paths.AgentsFolder, now, tidy: true).Sessions
                                  .Where(s => s.LastUpdate >= Since(s.Tool)).ToList();

        // a tool whose sessions appear is heard from
        var freshSeen = sessions.Select(s => s.Tool).Distinct()
                                .Where(t => !HasHeardFrom(t)).ToList();
        if (freshSeen.Count > 0)
        {
            lock (_seen) _seen.UnionWith(freshSeen);
            SaveSeen();
            changed = true;
        }

        // without connected hooks, Claude is counted from its own session files
        var claudeFallback = Connection(agents, AgentProtocol.ClaudeTool) != AgentConnection.Hooks;
        var heard = claudeFallback
            ? new HashSet<string> { AgentProtocol.ClaudeTool } : null;
        var summary = AgentRules.Summarize(sessions, now, agents.WaitingOnFinish, heard,
            claudeFallback ? _fileSessions : 0);
        // ByTool is compared sorted by key, so a change in enumeration order alone doesn't raise
        // Changed.
        changed |= summary.Detail != Summary.Detail
                || !summary.ByTool.OrderBy(t => t.Key).SequenceEqual(Summary.ByTool.OrderBy(t => t.Key));
        Summary = summary;

        // Signals are reported only when this joined key moves. A reordered list counts as a
        // change. An empty list joins to "", the same as the reset value, so it isn't re-sent
        // after a start.
        var signalKey = string.Join(",", summary.Signals);
        if (signalKey != _lastReport)
        {
            _lastReport = signalKey;
            Reported?.Invoke(SourceId.Agents, summary.Signals);
        }

        var state = new SourceState(SourceKind.Agents, SourceHealth.Ok, summary.Detail);
        if (state != State)
        {
            State = state;
            StateChanged?.Invoke(state);
        }
        if (changed) Changed?.Invoke();
        }
        catch (Exception ex) { _log.LogWarning(ex, "Agents check failed"); }
        finally { Monitor.Exit(_scanLock); }
    }

    FileSystemWatcher? Watch()
    {
        try
        {
            // Only top-level .json files are watched, for name and write changes.
            var w = new FileSystemWatcher(Paths.AgentsFolder, "*.json")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                InternalBufferSize = 16384
            };
            w.Created += (_, _) => Check(wait: false);
            w.Changed += (_, _) => Check(wait: false);
            w.Renamed += (_, _) => Check(wait: false);
            // a blown buffer drops events silently — the next poll re-reads everything.
            w.Error += (_, _) =>
            {
            };
            w.EnableRaisingEvents = true;
            return w;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException
                                       or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // The 2 s in the message matches PollInterval. Without a watcher, the timer alone
            // picks up changes.
            _log.LogInformation("Agents folder not watched ({Error}); checking every 2 s", ex.GetType().Name);
            return null;
        }
    }

    void TryCreateFolder()
    {
        // CreateDirectory does nothing if the folder already exists. A failure is only logged, and
        // the watcher then falls back to polling.
        try { Directory.CreateDirectory(Paths.AgentsFolder); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("Couldn't create the agents folder ({Error})", ex.GetType().Name);
        }
    }

    /// <summary>The floor for a tool's sessions: only those updated since the tool was last
    /// forgotten count.</summary>
    DateTimeOffset Since(string tool)
    {
        // A tool never forgotten has a MinValue floor, so all its sessions count.
        lock (_seen) return _since.GetValueOrDefault(tool, DateTimeOffset.MinValue);
    }

    /// <summary>Not heard from until a session arrives again; the sessions already in the
    /// folder don't count.</summary>
    void Forget(string tool)
    {
        lock (_seen)
        {
            _seen.Remove(tool);
            // Sessions already in the folder have older updates than this stamp, so they stay
            // ignored until they are written again.
            _since[tool] = _time.GetUtcNow();
        }
        SaveSeen();
    }
}
