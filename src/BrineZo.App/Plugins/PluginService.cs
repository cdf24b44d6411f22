/*
 * Runs a local plugin API: when settings enable it, a loopback host listens on the configured port
 * and a discovery file records where. Programs register and wait for the user's answer through a
 * prompt loop, then collect a one-time token by polling. Approved plugins report signals, request
 * alerts and read status, and their WebSockets receive status and tap pushes from controller
 * events. ApplyAsync and DisposeAsync are serialized by a semaphore, while the request, cooldown,
 * bucket and socket collections are shared under one lock. A one-second tick loop expires
 * unanswered requests and prunes cooldowns, with all times read as TimeProvider timestamps.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BrineZo.App.Services;
using BrineZo.App.Views;
using BrineZo.Core;
using BrineZo.Core.Plugins;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Core.Wled;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.App.Plugins;

/// <summary>Plugin API orchestration: approvals, tokens, signals, alerts and the bound listener.</summary>
public sealed partial class PluginService : IAsyncDisposable
{
    /// <summary>
    /// How long a request may stay pending before Tick marks it Expired; Register also reports it
    /// to the caller as expiresInSeconds, 120.
    /// </summary>
    public static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Applies separately by plugin id and by program path, and Tick drops an entry once it has
    /// passed.
    /// </summary>
    public static readonly TimeSpan DenyCooldown = TimeSpan.FromMinutes(10);   // a refusal silences the asker

    /// <summary>
    /// Measured from DoneAt, so a finished request stays pollable this long before Tick removes it.
    /// </summary>
    public static readonly TimeSpan AnswerKept = TimeSpan.FromMinutes(10);   // an answer waits to be collected

    /// <summary>
    /// AlertAsync accepts one alert per plugin id within this interval and answers 429 for the
    /// rest.
    /// </summary>
    public static readonly TimeSpan AlertInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Counted across all plugins: a fourth pending request gets 429 too_many_pending.
    /// </summary>
    public const int MaxPending = 3;

    /// <summary>
    /// Error code sent when the same plugin id registers again within WithdrawPause of withdrawing.
    /// </summary>
    public const string WithdrawPauseCode = "withdraw_pause";

    /// <summary>
    /// Counted within WithdrawWindow, once by plugin id and once by program path.
    /// </summary>
    public const int WithdrawalsAsDeny = 3;   // this many ranks as a refusal

    public static readonly TimeSpan WithdrawPause = TimeSpan.FromSeconds(5);

    public static readonly TimeSpan WithdrawWindow = TimeSpan.FromMinutes(10);

    /// <summary>
    /// A sliding one-minute window over every caller, held as timestamps in _recentRegistrations;
    /// only accepted requests are counted.
    /// </summary>
    public const int MaxRegistrationsPerMinute = 10;

    /// <summary>
    /// TryAddSocket refuses any further connection once a plugin id has this many open.
    /// </summary>
    public const int MaxWebSocketsPerPlugin = 4;

    /// <summary>
    /// Passed to each plugin's TokenBucket in TakeUpdate for both of its arguments.
    /// </summary>
    public const double UpdatesPerSecond = 10;

    /// <summary>
    /// Written by WriteDiscovery once the host is listening, and deleted whenever the host stops.
    /// </summary>
    public static string DefaultDiscoveryPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrineZo", "plugin-api.json");

    private readonly AppController _controller;
    private readonly IPluginApprover _approver;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly string _discoveryPath;
    private readonly ISignatureReader _signatures;
    private PluginApiHost? _host;
    private AppSettings _settings;
    /// <summary>
    /// Serializes ApplyAsync and DisposeAsync, which await and so cannot use the plain lock below.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the collections, _settings and _state, and is held only for short synchronous
    /// sections.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Keyed by request id and holding pending requests plus finished ones awaiting collection.
    /// </summary>
    private readonly Dictionary<string, Request> _requests = new(StringComparer.Ordinal);
    private readonly Queue<long> _recentRegistrations = new();
    private readonly Dictionary<string, long> _cooldown = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by program path and case-insensitive, so one executable's path in different case
    /// shares a cooldown.
    /// </summary>
    private readonly Dictionary<string, long> _programCooldown = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, long> _withdrawPause = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys carry an "id:" or "program:" prefix, so plugin ids and paths never collide.
    /// </summary>
    private readonly Dictionary<string, List<long>> _withdrawals = new(StringComparer.Ordinal);
    private readonly Dictionary<string, TokenBucket> _buckets = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _lastAlert = new(StringComparer.Ordinal);
    private readonly List<PluginSocket> _sockets = [];
    /// <summary>
    /// Cancelled only by DisposeAsync, which ends the tick loop.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private PluginApiState _state = PluginApiState.Off;
    /// <summary>
    /// Set when Register starts the prompt loop, so at most one is started from there at a time.
    /// </summary>
    private bool _promptRunning;
    private Task? _ticking;
    private bool _disposed;

    /// <summary>
    /// The signature reader defaults to Authenticode and time to the system clock; the controller
    /// events are wired here, but the host starts only when ApplyAsync runs.
    /// </summary>
    public PluginService(AppController controller, ISecretStore secrets, IPluginApprover approver, TimeProvider? time = null,
        ILogger<PluginService>? log = null, string? discoveryPath = null, ISignatureReader? signatures = null)
    {
        _signatures = signatures ?? new AuthenticodeReader();
        _controller = controller;
        _approver = approver;
        _time = time ?? TimeProvider.System;
        _log = (ILogger?)log ?? NullLogger.Instance;
        _discoveryPath = discoveryPath ?? DefaultDiscoveryPath;
        _settings = controller.Settings;
        Tokens = new PluginTokens(secrets);
        Plugins = new PluginSet(_time);
        Plugins.Reported += OnPluginsReported;
        // The returned task is discarded, so each settings change reconciles in the background,
        // one at a time behind _gate.
        controller.SettingsChanged += s => _ = ApplyAsync(s);
        controller.SnapshotChanged += OnSnapshot;
        controller.MeterTouched += OnTouched;
    }

    /// <summary>The most anyone may take to read a body once they reach it; a test shortens it.</summary>
    internal TimeSpan? BodyReadDeadline { get; set; }

    public PluginTokens Tokens { get; }

    public PluginSet Plugins { get; }   // owns the active reports

    public PluginApiState State
    {
        get { lock (_lock) return _state; }
    }

    /// <summary>
    /// Empty while no host is listening.
    /// </summary>
    public IReadOnlyList<string> Prefixes => _host?.Prefixes ?? [];   // where we're actually listening

    /// <summary>Seen as a program asks to connect; a test says which program this was.</summary>
    internal Func<RequestingProgram, RequestingProgram>? ProgramOverride { get; set; }

    FirstPartyPrograms? _firstParty;
    /// <summary>
    /// Computed on first use unless a test has assigned one.
    /// </summary>
    internal FirstPartyPrograms FirstParty { get => _firstParty ??= FirstPartyPrograms.ForThisPc(); set => _firstParty = value; }

    /// <summary>
    /// Key for the program cooldown when the program is unknown, so all unidentified callers share
    /// one cooldown.
    /// </summary>
    const string UnknownProgram = "<unknown program>";

    /// <summary>Run before an approval is saved; a test sets it.</summary>
    internal Func<Task>? BeforeApprovalSaved { get; set; }

    /// <summary>Move port and enabled state to the new settings; reconciles host + sockets + source + discovery.</summary>
    public async Task ApplyAsync(AppSettings settings)
    {
        // Waits without a timeout, so a slow host stop delays the next settings change instead of
        // overlapping it.
        await _gate.WaitAsync();
        try
        {
            // After disposal, settings changes are ignored so no host is restarted.
            if (_disposed) return;
            lock (_lock) _settings = settings;
            var plugins = settings.Plugins;
            // Tokens for ids that are no longer approved are dropped before anything else looks
            // them up.
            Tokens.Prune(plugins.Approved.Select(p => p.Id));
            Plugins.Sync(plugins);

            // Stop delivery to anyone whose standing's changed. With the API off, StopHostAsync below
            // tells every socket so.
            CloseSockets(s => plugins.Enabled && !IsActive(s.PluginId, plugins), "Turned off or revoked in BrineZo");

            // Turning the API off stops the host, which also closes every socket and deletes
            // discovery, then denies pending requests and clears the plugin source and its state.
            if (!plugins.Enabled)
            {
                await StopHostAsync();
                CancelPending();
                await _controller.ClearSourceAsync(SourceId.Plugin);
                _controller.RemoveSourceState(SourceKind.Plugins);
                SetState(PluginApiState.Off);
                return;
            }

            // Restarts on a port change or when the last start did not reach Listening, so a
            // failed port is retried on the next settings change.
            if (_host is null || _host.Port != plugins.Port || State.Status != PluginApiStatus.Listening)
            {
                await StopHostAsync();
                var host = new PluginApiHost(this, plugins.Port, _log, BodyReadDeadline);
                var status = host.Start();
                if (status == PluginApiStatus.Listening)
                {
                    _host = host;
                    WriteDiscovery(plugins.Port);
                    _log.LogInformation("External connections listening on 127.0.0.1:{Port}", plugins.Port);
                }
                else
                {
                    // A failed host is never kept, so _host stays null and the next ApplyAsync
                    // tries again.
                    await host.DisposeAsync();              // dispose closes the listener we just failed to use
                    _log.LogWarning("External connections couldn't listen on port {Port}: {Status}", plugins.Port, status);
                }
                // The state is recorded even on failure so the controller can show why nothing is
                // listening.
                SetState(new PluginApiState(status, plugins.Port));
                // Started once and kept across host restarts.
                _ticking ??= Task.Run(() => TickLoopAsync(_stop.Token));
            }

            // Reached whenever the API stays enabled, including when no restart was needed.
            PublishSourceState();
        }
        finally { _gate.Release(); }
    }

    /// <summary>Public so tests can drive lifetimes deterministically; the app calls it from one place.</summary>
    public void Tick()
    {
        Plugins.Tick();
        var now = _time.GetTimestamp();
        lock (_lock)
        {
            // Iterates a copy because finished requests are removed inside the loop.
            foreach (var request in _requests.Values.ToList())
                if (request.State == RegistrationState.Pending && !request.Approving && Since(request.At) >= PendingLifetime)
                {
                    request.Finish(RegistrationState.Expired, now);
                    _log.LogInformation("Plugin request from {Plugin} expired unanswered", request.Entry.Id);
                }
                else if (request.State != RegistrationState.Pending && Since(request.DoneAt) >= AnswerKept)
                    _requests.Remove(request.Id);

            foreach (var (id, at) in _cooldown.ToList())
                if (Since(at) >= DenyCooldown) _cooldown.Remove(id);
            foreach (var (key, at) in _programCooldown.ToList())
                if (Since(at) >= DenyCooldown) _programCooldown.Remove(key);
            foreach (var (key, at) in _withdrawPause.ToList())
                if (Since(at) >= WithdrawPause) _withdrawPause.Remove(key);
            foreach (var (key, times) in _withdrawals.ToList())
            {
                // Old withdrawal times are dropped and the key goes when none remain, so counts
                // fade after ten minutes.
                times.RemoveAll(t => Since(t) >= WithdrawWindow);
                if (times.Count == 0) _withdrawals.Remove(key);
            }
        }
    }

    /// <summary>
    /// An HTTP status and JSON body; Error builds an object with "error" holding the code and
    /// "message".
    /// </summary>
    internal sealed record Outcome(int Status, JsonObject Body)
    {
        public static Outcome Ok(JsonObject body) => new(200, body);
        public static Outcome Error(int status, string code, string message)
            => new(status, new JsonObject { ["error"] = code, ["message"] = message });
    }

    internal Outcome Register(PluginEntry entry, RequestingProgram program)
    {
        // A test may replace the program as it is seen.
        if (ProgramOverride is { } seen) program = seen(program);
        var now = _time.GetTimestamp();
        Request request;
        lock (_lock)
        {
            // Timestamps older than a minute leave the front of the queue, which is kept in time
            // order.
            while (_recentRegistrations.Count > 0 && Since(_recentRegistrations.Peek()) >= TimeSpan.FromMinutes(1))
                _recentRegistrations.Dequeue();
            // Checks run in order: rate, id cooldown, program cooldown, withdraw pause, duplicate,
            // pending cap and plugin cap; a refusal at any step is not counted toward the rate.
            if (_recentRegistrations.Count >= MaxRegistrationsPerMinute)
                return Outcome.Error(429, "rate_limited", "Too many registration requests; try again in a minute.");

            if (_cooldown.TryGetValue(entry.Id, out var silenced) && Since(silenced) < DenyCooldown)
                return Outcome.Error(429, "cooldown", "This plugin was denied recently; try again later.");
            if (_programCooldown.TryGetValue(program?.Path ?? UnknownProgram, out var silencedProgram) && Since(silencedProgram) < DenyCooldown)
                return Outcome.Error(429, "cooldown", "A request from this program was denied recently; try again later.");

            if (_withdrawPause.TryGetValue(entry.Id, out var withdrew) && Since(withdrew) < WithdrawPause)
                return Outcome.Error(429, WithdrawPauseCode, "This plugin just withdrew a request; try again in 5 seconds.");

            // Only one pending request per plugin id; a second gets 409 rather than a new prompt.
            if (_requests.Values.Any(r => r.State == RegistrationState.Pending && r.Entry.Id == entry.Id))
                return Outcome.Error(409, "already_pending", "A request for this plugin id is already waiting for the user.");
            if (_requests.Values.Count(r => r.State == RegistrationState.Pending) >= MaxPending)
                return Outcome.Error(429, "too_many_pending", "Too many requests are waiting for the user.");
            // The plugin cap blocks only new ids, so an already approved plugin can still register
            // again.
            if (_settings.Plugins.Approved.Count >= PluginRules.MaxPlugins &&
                _settings.Plugins.Approved.All(p => p.Id != entry.Id))
                return Outcome.Error(409, "too_many_plugins", "The user has already allowed the most plugins BrineZo takes.");

            _recentRegistrations.Enqueue(now);
            request = new Request(PluginTokens.NewRequestId(), entry, program, now);
            _requests[request.Id] = request;
            // Starts the prompt loop only when none is running, and inside the lock so two
            // registrations cannot both start it.
            if (!_promptRunning) { _promptRunning = true; _ = Task.Run(PromptLoopAsync); }
        }
        _log.LogInformation("Plugin {Plugin} asks to connect ({Program})", entry.Id, program?.FileName ?? "program unknown");
        // 202 tells the caller to poll with requestId.
        return new Outcome(202, new JsonObject
        {
            ["requestId"] = request.Id, ["state"] = "pending",
            ["expiresInSeconds"] = (int)PendingLifetime.TotalSeconds,
        });
    }

    internal Outcome Poll(string requestId)
    {
        lock (_lock)
        {
            // Also answers unknown ids, requests withdrawn or removed by Tick, and tokens already
            // collected.
            if (!_requests.TryGetValue(requestId, out var request))
                return Outcome.Error(404, "not_found", "No such request (or its token was already collected).");
            switch (request.State)
            {
                case RegistrationState.Pending:
                    return Outcome.Ok(new JsonObject { ["state"] = "pending" });
                case RegistrationState.Approved:
                    _requests.Remove(requestId);    // one-time: collected exactly once, only by this requestId
                    return Outcome.Ok(new JsonObject { ["state"] = "approved", ["pluginId"] = request.Entry.Id, ["token"] = request.Token });
                // Expired and denied answers stay pollable until Tick removes them after
                // AnswerKept.
                case RegistrationState.Expired:
                    return Outcome.Ok(new JsonObject { ["state"] = "denied", ["reason"] = "expired" });
                // Any other finished state is reported as denied.
                default:
                    return Outcome.Ok(new JsonObject { ["state"] = "denied", ["reason"] = "denied" });
            }
        }
    }

    internal Outcome Withdraw(string requestId)
    {
        Request request;
        lock (_lock)
        {
            if (!_requests.TryGetValue(requestId, out request!))
                return Outcome.Error(404, "not_found", "No such request (or its token was already collected).");
            // Approving is nearly instant, so a withdrawal racing the user's Allow is told the truth.
            if (request.State != RegistrationState.Pending || request.Approving)
            {
                var refused = Outcome.Error(409, "already_answered", "The user already answered this request; poll it to collect the answer.");
                // An approval in progress is reported as approved, because the token is about to
                // exist.
                refused.Body["state"] = request.State == RegistrationState.Approved || request.Approving ? "approved" : "denied";
                return refused;
            }

            var now = _time.GetTimestamp();
            request.Finish(RegistrationState.Withdrawn, now);   // the prompt hears and closes itself
            // Removed at once, so a later poll of this id gets 404.
            _requests.Remove(requestId);
            // Starts the five-second pause that Register enforces for this plugin id.
            _withdrawPause[request.Entry.Id] = now;

            // By id always; by program only when it isn't a shared script host.
            var byId = CountWithdrawal("id:" + request.Entry.Id, now) >= WithdrawalsAsDeny;
            // A null program counts under the unknown key, while a script host gives null here and
            // is not counted by program.
            var exe = request.Program is null ? UnknownProgram : IsScriptHost(request.Program) ? null : request.Program.Path;
            // The key is upper-cased so paths in different case count together.
            var byProgram = exe is not null && CountWithdrawal("program:" + exe.ToUpperInvariant(), now) >= WithdrawalsAsDeny;
            if (byId || byProgram) _cooldown[request.Entry.Id] = now;       // ordinary cooldown from here on
            if (byProgram) _programCooldown[exe!] = now;
        }
        _log.LogInformation("Plugin {Plugin} withdrew its request", request.Entry.Id);
        return Outcome.Ok(new JsonObject { ["state"] = "withdrawn" });
    }

    /// <summary>
    /// Decided from the file name alone by the prompt's view model.
    /// </summary>
    static bool IsScriptHost(RequestingProgram program) => PluginPromptViewModel.IsScriptHost(program.FileName);

    /// <summary>
    /// Must run under _lock: it creates the list if needed, drops times older than WithdrawWindow,
    /// adds now and returns the count within the window.
    /// </summary>
    int CountWithdrawal(string key, long now)
    {
        if (!_withdrawals.TryGetValue(key, out var times)) _withdrawals[key] = times = [];
        times.RemoveAll(t => Since(t) >= WithdrawWindow);
        times.Add(now);
        return times.Count;
    }

    /// <summary>The approved plugin for a valid token.</summary>
    internal PluginEntry? Authenticate(string? token)
    {
        // The token gives an id, and the entry comes from the current settings, so an id no longer
        // approved yields null.
        var id = Tokens.Find(token);
        if (id is null) return null;
        lock (_lock) return _settings.Plugins.Approved.FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// Unlike Authenticate, this starts from an id and also requires the plugin to be switched on
    /// and to still hold a stored token.
    /// </summary>
    internal PluginEntry? Authenticated(string pluginId)
    {
        PluginEntry? entry;
        lock (_lock)
        {
            entry = _settings.Plugins.Approved.FirstOrDefault(p => p.Id == pluginId);
            if (entry is not null && !PluginCategories.IsSwitchedOn(_settings.Plugins, entry)) entry = null;
        }
        return entry is not null && Tokens.Has(pluginId) ? entry : null;
    }

    internal bool SwitchedOn(PluginEntry plugin)
    {
        lock (_lock) return PluginCategories.IsSwitchedOn(_settings.Plugins, plugin);
    }

    internal static bool Wants(PluginEntry plugin, string want) => plugin.Wants.Contains(want, StringComparer.Ordinal);

    /// <summary>
    /// One bucket per plugin id, created on first use under the lock; the take itself happens after
    /// the lock is released.
    /// </summary>
    internal bool TakeUpdate(string pluginId)
    {
        TokenBucket bucket;
        lock (_lock)
            if (!_buckets.TryGetValue(pluginId, out bucket!)) _buckets[pluginId] = bucket = new TokenBucket(UpdatesPerSecond, UpdatesPerSecond, _time);
        return bucket.TryTake();
    }

    internal Outcome SetSignals(PluginEntry plugin, JsonElement body)
    {
        // A plugin counts as stopped when switched off or when it has no source, which is checked
        // before its permissions.
        var source = SwitchedOn(plugin) ? Plugins.Find(plugin.Id) : null;
        if (source is null) return Outcome.Error(403, PluginError.Stopped, "This plugin is switched off in BrineZo.");
        if (!Wants(plugin, "signals")) return Outcome.Error(403, "not_allowed", "This plugin wasn't allowed to report signals.");
        // ttlSeconds must be a JSON integer here; its range is left to the source, which answers
        // BadTtl.
        if (!body.TryGetProperty("ttlSeconds", out var ttlEl) || ttlEl.ValueKind != JsonValueKind.Number || !ttlEl.TryGetInt32(out var ttl))
            return Outcome.Error(400, PluginError.BadTtl, "ttlSeconds (1-600) is required.");

        string? problem;
        // When both are sent, "level" wins and "active" is ignored.
        if (body.TryGetProperty("level", out var levelEl))
        {
            if (PluginRules.LevelFromApi(levelEl) is not { } level)
                return Outcome.Error(400, PluginError.BadLevel, "level must be 0-6 or \"flash\".");
            problem = source.SetLevel(level, ttl);
        }
        else if (body.TryGetProperty("active", out var activeEl) && activeEl.ValueKind == JsonValueKind.Array)
        {
            // Length is checked before enumerating, so an oversized list is refused without
            // reading its items.
            if (activeEl.GetArrayLength() > PluginRules.MaxSignals) return Outcome.Error(400, PluginError.TooManySignals, "At most 32 signals.");
            var names = new List<string>();
            foreach (var item in activeEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.String) return Outcome.Error(400, PluginError.BadSignal, "Signals are strings.");
                names.Add(item.GetString()!);
            }
            problem = source.Set(names, ttl);
        }
        else return Outcome.Error(400, "bad_request", "Send \"active\" (a list of signal names) or \"level\".");

        if (problem is not null)
        {
            // Only Stopped maps to 403; every other problem is the caller's input and gets 400.
            var status = problem == PluginError.Stopped ? 403 : 400;
            var message = problem switch
            {
                PluginError.BadTtl => "ttlSeconds must be 1-600.",
                PluginError.UnknownSignal => "A signal wasn't declared at registration.",
                PluginError.TooManySignals => "At most 32 signals.",
                PluginError.BadLevel => "level must be 0-6 or \"flash\".",
                PluginError.Stopped => "This plugin is switched off in BrineZo.",
                _ => "Signal names are 1-48 of a-z, 0-9 and -.",
            };
            return Outcome.Error(status, problem, message);
        }
        return Outcome.Ok(SignalsBody(plugin, source));
    }

    internal Outcome ClearSignals(PluginEntry plugin)
    {
        // Needs only that the plugin has a source, so a plugin can clear without the signals
        // permission.
        var source = Plugins.Find(plugin.Id);
        if (source is null) return Outcome.Error(403, PluginError.Stopped, "This plugin is switched off in BrineZo.");
        source.Clear();                         // clearing is never an error
        return Outcome.Ok(SignalsBody(plugin, source));
    }

    internal Outcome GetStatus(PluginEntry plugin)
    {
        if (!Wants(plugin, "status")) return Outcome.Error(403, "not_allowed", "This plugin wasn't allowed to read the status.");
        return Outcome.Ok(StatusBody(plugin.Id, _controller.Snapshot));
    }

    internal async Task<Outcome> AlertAsync(PluginEntry plugin, JsonElement body)
    {
        // The permission is checked before whether the plugin is switched on.
        if (!Wants(plugin, "effects")) return Outcome.Error(403, "not_allowed", "This plugin wasn't allowed to show effects.");
        if (!SwitchedOn(plugin) || Plugins.Find(plugin.Id) is null) return Outcome.Error(403, PluginError.Stopped, "This plugin is switched off in BrineZo.");
        if (!body.TryGetProperty("effect", out var effectEl) || effectEl.ValueKind != JsonValueKind.String
            || PluginEffects.Parse(effectEl.GetString()) is not { } effect)
            return Outcome.Error(400, "bad_effect", "effect must be lip-pulse, star-sweep or flash-short.");
        Rgb? color = null;
        if (body.TryGetProperty("color", out var colorEl))
        {
            // A color that is not a string, or that NormalizeColor rejects, is a 400.
            var hex = colorEl.ValueKind == JsonValueKind.String ? Validation.NormalizeColor(colorEl.GetString()) : null;
            if (hex is null) return Outcome.Error(400, "bad_color", "color must be #RRGGBB.");
            color = Rgb.Hex(hex);
        }
        var duration = PluginEffects.DefaultDurationMs;
        // An absent durationMs keeps the default, while a present one must be an integer within
        // the min and max.
        if (body.TryGetProperty("durationMs", out var durationEl)
            && (durationEl.ValueKind != JsonValueKind.Number || !durationEl.TryGetInt32(out duration) || duration is < PluginEffects.MinDurationMs or > PluginEffects.MaxDurationMs))
            return Outcome.Error(400, "bad_duration", "durationMs must be 200-3000.");

        lock (_lock)
        {
            // The timestamp is stored before the alert is shown, so an ignored alert still uses up
            // the ten seconds.
            if (_lastAlert.TryGetValue(plugin.Id, out var last) && Since(last) < AlertInterval)
                return Outcome.Error(429, "rate_limited", "One alert every 10 seconds.");
            _lastAlert[plugin.Id] = _time.GetTimestamp();
        }
        var outcome = await _controller.ShowAlertAsync(effect, color, TimeSpan.FromMilliseconds(duration));
        return outcome == AlertOutcome.Shown
            ? Outcome.Ok(new JsonObject { ["shown"] = true })
            : Outcome.Error(409, "ignored", outcome switch { AlertOutcome.Paused => "paused", AlertOutcome.Flash => "flash", AlertOutcome.Off => "off", _ => "busy" });
    }

    internal bool TryAddSocket(PluginSocket socket)
    {
        lock (_lock)
        {
            // Counted per plugin id under the lock, so concurrent connects cannot pass the cap
            // together.
            if (_sockets.Count(s => s.PluginId == socket.PluginId) >= MaxWebSocketsPerPlugin) return false;
            _sockets.Add(socket);
            return true;
        }
    }

    internal void RemoveSocket(PluginSocket socket)
    {
        lock (_lock) _sockets.Remove(socket);
    }

    /// <summary>
    /// Null when the plugin may not read status, so nothing is sent on connect.
    /// </summary>
    internal JsonObject? InitialStatus(PluginEntry plugin) =>
        Wants(plugin, "status") ? WithType("status", StatusBody(plugin.Id, _controller.Snapshot)) : null;

    /// <summary>
    /// Turns engine sources into API names, merging the three Teams sources and sending null or
    /// anything unlisted as "none".
    /// </summary>
    internal static string Kind(SourceId? source) => source switch
    {
        SourceId.Webcam => "camera",
        SourceId.Microphone => "microphone",
        SourceId.TeamsLocal or SourceId.TeamsLog or SourceId.TeamsPresence => "teams",
        SourceId.Slack => "slack",
        SourceId.Calendar => "calendar",
        SourceId.Plugin => "plugin",
        SourceId.Agents => "agents",
        _ => "none",
    };

    /// <summary>
    /// Paused reports level off with source "none", and manual mode reports "manual" whatever won.
    /// </summary>
    internal static JsonObject StatusBody(string pluginId, AppSnapshot snapshot)
    {
        var why = snapshot.Why;
        var paused = why.Mode == EngineMode.Paused;
        var source = why.Mode switch { EngineMode.Manual => "manual", EngineMode.Paused => "none", _ => Kind(why.Winner) };
        var body = new JsonObject
        {
            ["level"] = LevelNode(paused ? Status.Off : why.Shown), ["paused"] = paused, ["source"] = source,
        };
        if (source == "plugin")
        {
            var won = why.Sources.FirstOrDefault(s => s.Won && s.Source == SourceId.Plugin);
            // Example: plugin "build-bot" gets "plugin" only if a winning signal at the winning
            // level is named like "build-bot/failed".
            if (won is not null && won.Signals.Any(s => s.Level == won.Level && s.Name.StartsWith(pluginId + "/", StringComparison.Ordinal)))
                body["plugin"] = pluginId;      // whose signal won, not just that a plugin's did
        }
        return body;
    }

    /// <summary>
    /// Emits a number when ApiLevel gives an int, otherwise its string.
    /// </summary>
    static JsonNode? LevelNode(Status level) => PluginRules.ApiLevel(level) is int n
        ? JsonValue.Create(n)
        : JsonValue.Create((string)PluginRules.ApiLevel(level)!)!;

    JsonObject SignalsBody(PluginEntry plugin, PluginSource source)
    {
        var body = new JsonObject
        {
            ["active"] = new JsonArray(source.Active.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
            ["expiresInSeconds"] = source.ExpiresIn is { } e ? (int)Math.Ceiling(e.TotalSeconds) : 0,
        };
        if (Wants(plugin, "status")) body["status"] = StatusBody(plugin.Id, _controller.Snapshot);
        return body;
    }

    /// <summary>
    /// Each value is deep-cloned because a JsonNode can belong to only one parent.
    /// </summary>
    static JsonObject WithType(string type, JsonObject body)
    {
        var data = new JsonObject { ["type"] = type };
        foreach (var (key, value) in body) data[key] = value?.DeepClone();
        return data;
    }

    void OnSnapshot(AppSnapshot snapshot)
    {
        List<PluginSocket> sockets;
        // The list is copied under the lock and sent outside it, so a slow socket doesn't hold the
        // lock.
        lock (_lock) sockets = [.. _sockets.Where(s => Wants(s.Plugin, "status"))];
        // Built per socket because the "plugin" field depends on each socket's own plugin id.
        foreach (var socket in sockets) socket.SendStatus(WithType("status", StatusBody(socket.PluginId, snapshot)));
    }

    void OnTouched(string gesture)
    {
        List<PluginSocket> sockets;
        // Only sockets whose plugin asked for taps get the gesture.
        lock (_lock) sockets = [.. _sockets.Where(s => Wants(s.Plugin, "taps"))];
        foreach (var socket in sockets) socket.Send(new JsonObject { ["type"] = "tap", ["gesture"] = gesture });
    }

    /// <summary>
    /// Forwards the union of active signals while enabled, otherwise clears the plugin source, then
    /// refreshes the summary; the controller tasks are discarded.
    /// </summary>
    void OnPluginsReported(IReadOnlyCollection<string> union)
    {
        bool enabled;
        lock (_lock) enabled = _settings.Plugins.Enabled;
        if (enabled) _ = _controller.ReportAsync(SourceId.Plugin, union);
        else _ = _controller.ClearSourceAsync(SourceId.Plugin);
        PublishSourceState();
    }

    void PublishSourceState()
    {
        bool enabled;
        lock (_lock) enabled = _settings.Plugins.Enabled;
        if (!enabled) return;
        var sources = Plugins.Sources;
        var active = sources.Where(s => s.Active.Count > 0).ToList();
        var names = _settings.Plugins.Approved.ToDictionary(p => p.Id, p => p.Name);
        // Example: one active source gives its plugin name and signals, such as "Build Bot:
        // failed, slow", and three give "3 programs active".
        var detail = active.Count switch
        {
            0 => sources.Count > 0 ? "Nothing active" : _settings.Plugins.Approved.Count == 0 ? "No programs allowed yet" : "All switched off",
            1 => names.GetValueOrDefault(active[0].Id, active[0].Id) + ": " + string.Join(", ", active[0].Active),
            var n => $"{n} programs active",
        };
        _controller.SetSourceState(new SourceState(SourceKind.Plugins, SourceHealth.Ok, detail));
    }

    /// <summary>
    /// Builds text about who signed the requesting program's file, returning null when the program
    /// is unknown.
    /// </summary>
    string? Publisher(RequestingProgram? program)
    {
        if (program is null) return null;
        try
        {
            var info = _signatures.Read(program.Path);
            if (info is null) return "not signed";
            // The organization is preferred over the signer name, and the text is cleaned and
            // capped at 64 characters.
            var name = PluginRules.CleanText(info.Organization ?? info.SignerName, 64) ?? "an unnamed signer";
            return info.Status == SignatureStatus.Trusted ? name
                : info.Status == SignatureStatus.UntrustedRoot ? name + " (not a trusted certificate)"
                : "a broken signature";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { return "not signed"; }
    }

    /// <summary>
    /// Every age check in this service goes through PluginSource.Elapsed with the injected clock.
    /// </summary>
    TimeSpan Since(long timestamp) => PluginSource.Elapsed(_time, timestamp);

    void CancelPending()
    {
        lock (_lock)
        {
            var now = _time.GetTimestamp();
            // Requests being approved are left to finish, while the rest are denied, which cancels
            // their prompts.
            foreach (var request in _requests.Values.Where(r => r.State == RegistrationState.Pending && !r.Approving))
                request.Finish(RegistrationState.Denied, now);
            // Finished answers are dropped too, so they can no longer be polled after the API
            // turns off.
            foreach (var id in _requests.Values.Where(r => !r.Approving).Select(r => r.Id).ToList()) _requests.Remove(id);
        }
    }

    /// <summary>
    /// True only for an approved plugin that its categories leave switched on.
    /// </summary>
    static bool IsActive(string pluginId, PluginsSection plugins) => plugins.Approved
        .Any(p => p.Id == pluginId && PluginCategories.IsSwitchedOn(plugins, p));

    void CloseSockets(Func<PluginSocket, bool> which, string reason)
    {
        List<PluginSocket> closing;
        // Sockets are picked under the lock and closed outside it.
        lock (_lock) closing = [.. _sockets.Where(which)];
        foreach (var socket in closing) socket.Close(reason);
    }

    void SetState(PluginApiState state)
    {
        // The lock is released before the controller is told.
        lock (_lock) _state = state;
        _controller.SetPluginApiState(state);
    }

    async Task StopHostAsync()
    {
        // Sockets are closed first so clients hear the reason before the listener goes away.
        CloseSockets(_ => true, "External connections turned off");
        if (_host is not null)
        {
            await _host.DisposeAsync();
            _host = null;
            _log.LogInformation("External connections stopped");
        }
        // Runs even without a host, so a leftover discovery file is removed.
        DeleteDiscovery();
    }

    /// <summary>
    /// Writes to a temporary file and moves it over the real one, so a reader never sees a
    /// half-written file.
    /// </summary>
    void WriteDiscovery(int port)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_discoveryPath)!);
            var json = new JsonObject { ["port"] = port, ["baseUrl"] = $"http://127.0.0.1:{port}/v1/", ["apiVersion"] = 1 }.ToJsonString();
            var temp = _discoveryPath + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, _discoveryPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { _log.LogWarning(ex, "Couldn't write {File}", Path.GetFileName(_discoveryPath)); }
    }

    void DeleteDiscovery()
    {
        // File.Delete does not throw for a missing file, and other I/O or access failures are
        // ignored.
        try { File.Delete(_discoveryPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    async Task TickLoopAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // Tick errors are logged so one failure doesn't end the loop, and cancellation ends it
            // quietly.
            while (await timer.WaitForNextTickAsync(ct))
                try { Tick(); } catch (Exception ex) { _log.LogError(ex, "Plugin tick failed"); }
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // Set under _gate, so any ApplyAsync waiting behind disposal returns without
            // restarting the host.
            _disposed = true;
            _controller.MeterTouched -= OnTouched;
            _controller.SnapshotChanged -= OnSnapshot;
            await _stop.CancelAsync();
            // Pending requests are denied before the host stops, so their prompts close.
            CancelPending();
            await StopHostAsync();
        }
        finally { _gate.Release(); }
    }

    // One outstanding registration.
    private sealed class Request(string id, PluginEntry entry, RequestingProgram? program, long at)
    {
        public string Id { get; } = id;
        public PluginEntry Entry { get; } = entry;
        public RequestingProgram? Program { get; } = program;
        public long At { get; } = at;
        /// <summary>
        /// Changed only by Finish.
        /// </summary>
        public RegistrationState State { get; private set; } = RegistrationState.Pending;
        public long DoneAt { get; private set; }
        /// <summary>
        /// Stays null until the request is approved, and Poll hands it out once.
        /// </summary>
        public string? Token { get; set; }
        /// <summary>
        /// While true, Tick, Withdraw and CancelPending leave the request alone.
        /// </summary>
        public bool Approving { get; set; }
        /// <summary>
        /// Cancelled by Finish for every state but Approved, which lets the prompt close itself.
        /// </summary>
        public CancellationTokenSource Cancel { get; } = new();

        public void Finish(RegistrationState state, long at)
        {
            State = state;
            DoneAt = at;
            if (state != RegistrationState.Approved) Cancel.Cancel();
        }
    }
}
