using System.Net.WebSockets;
using System.Text;
using BrineZo.Core;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Sources.Online.Teams;

/// <summary>
/// Reads Teams' live state from its own app over Teams' third-party app WebSocket.
///
/// Teams has to be running (it won't host the API) and the user has to pair once: Teams
/// asks whether the app may connect, they click Allow, we keep the token it hands back, and
/// from then on we just reconnect with it.
/// </summary>
public sealed class TeamsLocalSource : IStatusSource, IAsyncDisposable
{
    /// <summary>
    /// The defaults are the process check for Teams and port 8124. Tests can pass their own check
    /// in place of the process lookup.
    /// </summary>
    public TeamsLocalSource(
        ISecretStore secrets,
        string appVersion,
        Func<bool>? teamsRunning = null,
        int port = TeamsProtocol.DefaultPort,
        ILogger<TeamsLocalSource>? log = null)
    {
        _secrets = secrets;
        _appVersion = appVersion;
        _teamsRunning = teamsRunning ?? IsTeamsRunning;
        _port = port;
        _log = log ?? NullLogger<TeamsLocalSource>.Instance;
        // Starts from the stored token, so a paired user sees "Paired · connecting" before the
        // loop has run.
        State = Describe(false);
    }

    public SourceKind Kind => SourceKind.TeamsApp;
    public SourceState State { get; private set; }

    /// <summary>Teams' own log folder, read for the presence it records.
    /// Null means no log watching (tests, and machines without Teams).</summary>
    public string? LogFolder { get; init; }

    /// <summary>Whether the microphone on this PC is in use. While it is, "Do not disturb"
    /// from the log is reported as presenting.</summary>
    public Func<bool>? MicInUse { get; init; }

    /// <summary>While this says true, the status from Teams' log is not reported as a signal.</summary>
    public Func<bool>? SignedInPresence { get; init; }

    /// <summary>How often to look at Teams' log: a few quick reads of a small file.</summary>
    public TimeSpan LogInterval { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>What the log says presence is, by its own name; null when it has nothing yet.</summary>
    public string? LogStatus => _logStatus;

    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>
    /// A stored token wins over a pending request. A request without a token is Waiting.
    /// </summary>
    public TeamsPairing Pairing =>
        HasToken ? TeamsPairing.Paired :
        _pairRequested ? TeamsPairing.Waiting :
        TeamsPairing.NotPaired;

    public bool IsConnected => _socket?.State == WebSocketState.Open;

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;
    public event Action<SourceState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // A second start returns here, so only one connection loop and one log loop ever run.
            if (_loop is not null) return Task.CompletedTask;
            _stop = new();
            var token = _stop.Token;
            // CancellationToken.None lets the task always start. RunAsync sees the stop token
            // itself and returns normally.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
            if (LogFolder is not null)
            {
                var reader = new TeamsLogReader(LogFolder);
                _logLoop = Task.Run(() => RunLogAsync(reader, token), CancellationToken.None);
            }
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        Task? loop, logLoop;
        // Cancelled and cleared under the lock so this can't interleave with StartAsync creating
        // _stop, and a later StartAsync starts fresh loops.
        lock (_lock) { _stop?.Cancel(); loop = _loop; logLoop = _logLoop; _stop = null; _loop = null; _logLoop = null; }
        // Without the socket the receive and the reconnect delay ignore the cancellation,
        // so a stop (and disposal) could hang for as long as the connection lives.
        _socket?.Abort();
        if (loop is not null)
        {
            // RunAsync returns normally when cancelled, but don't let us rethrow someone else's failure
            try { await loop; } catch { }
        }
        if (logLoop is not null) try { await logLoop; } catch { }
        // Clears the Teams signals. Listeners hear it only if the last report wasn't already
        // empty.
        Report([]);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Ask for pairing, prompting Teams right away when it can show its dialog,
    /// and say what we are waiting for.</summary>
    public async Task PairAsync()
    {
        _pairRequested = true;
        // A fresh request may prompt again, even if an earlier one already sent its prompt.
        _pairPromptSent = false;
        _log.LogInformation("Teams pairing requested");
        Publish(Describe(IsConnected));
        // Otherwise the prompt waits until a meeting state says Teams can pair (see HandleAsync).
        if (_canPair) await PromptPairingAsync();
    }

    /// <summary>The pairing attempt was abandoned. Nothing to undo: a
    /// pairing that did go through keeps its token.</summary>
    public void CancelPairing()
    {
        _pairRequested = false;
        Publish(Describe(IsConnected));
    }

    /// <summary>Forget the token, so pairing starts again from zero.</summary>
    public Task UnpairAsync()
    {
        _secrets.Delete(SecretKind.TeamsPairingToken);
        _pairRequested = false;
        _log.LogInformation("Teams unpaired");
        // Drops the current connection so the loop reconnects without the deleted token.
        _socket?.Abort();
        Publish(Describe(false));
        return Task.CompletedTask;
    }

    static readonly string[] TeamsProcesses = ["ms-teams", "Teams"];

    public static bool IsTeamsRunning()
    {
        foreach (var name in TeamsProcesses)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            // The finally disposes every process handle, even on the early return.
            try { if (processes.Length > 0) return true; }
            finally { foreach (var process in processes) process.Dispose(); }
        }
        return false;
    }

    async Task RunAsync(CancellationToken ct)
    {
        // Logs a refusal once per run of refusals. Reset when Teams disappears or a connect
        // succeeds.
        var refusedReported = false;
        while (!ct.IsCancellationRequested)
        {
            if (!_teamsRunning())
            {
                // Nothing to connect to until Teams is there.
                _apiOff = false;
                Report([]);
                Publish(new(Kind, SourceHealth.Waiting, "Teams isn't running"));
                refusedReported = false;
                await Delay(RetryDelay, ct);
                continue;
            }

            // A ClientWebSocket connects only once, so each attempt gets a new one, disposed at
            // the end of the iteration.
            using var socket = new ClientWebSocket();
            _socket = socket;
            try
            {
                using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Five seconds for a silent port. The token is linked, so a stop still ends the
                // attempt at once.
                connectTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(
                    TeamsProtocol.ConnectUri(_secrets.ReadText(SecretKind.TeamsPairingToken), _appVersion, _port),
                    connectTimeout.Token);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or HttpRequestException)
            {
                // A failure caused by stopping ends the loop instead of counting as a refusal.
                if (ct.IsCancellationRequested) break;
                // Teams is running but refused: its API is taken to be off until it answers.
                if (!refusedReported) _log.LogInformation(
                    "Teams is running but its third-party app API didn't answer ({Reason})",
                    ex.GetType().Name);
                refusedReported = true;
                _apiOff = true;
                Report([]);
                Publish(ApiOffState());
                await Delay(RetryDelay, ct);
                continue;
            }
            refusedReported = false;
            _apiOff = false;

            _log.LogInformation("Connected to Teams ({Pairing})", HasToken ? "paired" : "not paired");
            _canPair = false;       // Teams re-sends the state on connect if the dialog is still up
            Publish(Describe(true));
            // Asks for the current state at once. Request ids go through Interlocked because
            // PairAsync sends from other threads too.
            await SendAsync(TeamsProtocol.QueryState(Interlocked.Increment(ref _requestId)), ct);
            await ReadAsync(socket, ct);
            Report([]);     // whatever it last said is no longer evidence
            if (!ct.IsCancellationRequested)
            {
                _log.LogInformation("Teams connection closed");
                // One second before reconnecting after a close, shorter than RetryDelay.
                await Delay(TimeSpan.FromSeconds(1), ct);
            }
        }
        _socket = null;
    }

    async Task ReadAsync(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                var result = await socket.ReceiveAsync(buffer, ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    // Answers the close frame so the closing handshake completes, regardless of
                    // the stop token.
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
                message.Write(buffer, 0, result.Count);
                // Returning ends this connection, and the loop reconnects.
                if (message.Length > 1024 * 1024) return;   // nothing Teams sends needs more

                if (result.EndOfMessage)
                {
                    // Decoded only at the end of a message, so a character split across 16 KB
                    // chunks decodes whole. GetBuffer avoids a copy, and only the first Length
                    // bytes count.
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    await HandleAsync(text);
                }
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            // Receive throws rather than returning a close frame when the socket drops out
            // from under it, and that is just the end of this connection: the loop reconnects.
        }
    }

    async Task HandleAsync(string text)
    {
        var message = TeamsProtocol.Parse(text);
        if (message is null)
        {
            _log.LogInformation("Teams sent something that isn't JSON ({Length} chars)", text.Length);
            return;
        }

        if (message.NewToken is { } token)
        {
            // The token is stored before anything is published, so Describe already sees Paired.
            _secrets.WriteText(SecretKind.TeamsPairingToken, token);
            _pairRequested = false;
            _log.LogInformation("Paired with Teams");
            Publish(Describe(true));
        }
        if (message.Error is { } error)
        {
            _log.LogInformation("Teams answered with an error: {Error}", error);
            // Only a disabled-API error changes the state. Any other error is just logged.
            if (TeamsProtocol.IsApiDisabled(error))
            {
                _apiOff = true;
                Publish(ApiOffState());
            }
        }
        if (message.Meeting is { } meeting)
        {
            // Prompts only when CanPair goes from false to true, not on every state message.
            var canPairBefore = _canPair;
            _canPair = meeting.CanPair;
            _log.LogInformation(
                "Teams meeting state: in meeting {InMeeting}, video {Video}, sharing {Sharing}, can pair {CanPair}",
                meeting.InMeeting, meeting.VideoOn, meeting.Sharing, meeting.CanPair);
            Report(TeamsProtocol.Signals(meeting, HasToken));
            // Ask again once Teams says it can pair
            if (_pairRequested && _canPair && !canPairBefore) await PromptPairingAsync();
        }
    }

    async Task PromptPairingAsync()
    {
        // One prompt per request, and none once a token exists.
        if (_pairPromptSent || HasToken) return;
        _pairPromptSent = true;
        _log.LogInformation("Asking Teams to show its Allow prompt");
        await SendAsync(TeamsProtocol.QueryState(Interlocked.Increment(ref _requestId)), CancellationToken.None);
    }

    async Task SendAsync(string text, CancellationToken ct)
    {
        // Taken once so the open check and the send use the same socket.
        var socket = _socket;
        if (socket?.State != WebSocketState.Open) return;
        await _send.WaitAsync(ct);
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, ct);
        }
        // The socket goes away between the check above and the send whenever the connection
        // drops, and the loop reconnects: nothing to do with the failure, and not ours to propagate.
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }

    SourceState Describe(bool connected) => Pairing switch
    {
        TeamsPairing.NotPaired => new SourceState(Kind, SourceHealth.Ok,
            connected ? "Not paired · sees meetings" : "Not paired"),
        TeamsPairing.Waiting => new SourceState(Kind, SourceHealth.Waiting, "Waiting for you in Teams"),
        TeamsPairing.Paired => new SourceState(Kind, SourceHealth.Ok,
            connected ? "Paired" : "Paired · connecting"),
        _ => State
    };

    SourceState ApiOffState()
    {
        var status = _logStatus;
        // With a status from the log, the API being off is not reported as unavailable: the state
        // shows that status with Ok health.
        return status is null
            ? new SourceState(Kind, SourceHealth.Blocked, "Third-party app API is off in Teams")
            : new SourceState(Kind, SourceHealth.Ok, Readable(status) + " · from Teams' log");
    }

    /// <summary>Watch Teams' log: availability comes from here even when the port isn't
    /// listening.</summary>
    async Task RunLogAsync(TeamsLogReader reader, CancellationToken ct)
    {
        string? logged = null;
        while (!ct.IsCancellationRequested)
        {
            string? status = null;
            if (_teamsRunning())
            {
                var availability = reader.Poll();
                // "DoNotDisturb" while the mic is in use is reported as "Presenting". Any other
                // status passes through unchanged.
                status = availability == "DoNotDisturb" && (MicInUse?.Invoke() ?? false) ? "Presenting" : availability;
            }
            else
            {
                // Start over with a fresh reader once Teams is back.
                reader = new(LogFolder!);
            }
            var signedIn = SignedInPresence?.Invoke() ?? false;
            if (status != logged)
            {
                _log.LogInformation("Teams log status: {Status}", status ?? "none");
                logged = status;
            }
            _logStatus = status;
            // While SignedInPresence is true, the signal is withheld, but _logStatus still feeds
            // the API-off state.
            ReportTo(SourceId.TeamsLog, status is null || signedIn ? [] : [status], ref _lastLogSignals);
            // While the API is off the state shows the log's status, so keep it current.
            if (_apiOff) Publish(ApiOffState());
            // Swallowed so the loop ends through its condition and the final clear below still
            // runs.
            try { await Task.Delay(LogInterval, ct); } catch (OperationCanceledException) { }
        }
        ReportTo(SourceId.TeamsLog, [], ref _lastLogSignals);
    }

    /// <summary>Teams' status names as people read them.</summary>
    static string Readable(string status) => status switch
    {
        "BeRightBack" => "Be right back",
        "DoNotDisturb" => "Do not disturb",
        "Offline" => "Appear offline",
        _ => status
    };

    string? _logStatus;
    bool _apiOff;

    void Report(IReadOnlyCollection<string> signals) => ReportTo(SourceId.TeamsLocal, signals, ref _lastSignals);

    void ReportTo(SourceId id, IReadOnlyCollection<string> signals, ref string? last)
    {
        var joined = string.Join(",", signals);
        // ["a","b"] joins to "a,b". _lastSignals starts null, so the first empty report still
        // reaches listeners ("" differs from null).
        if (joined == last) return;     // the aggregator only changes when signals do
        last = joined;
        Reported?.Invoke(id, signals);
    }

    void Publish(SourceState state)
    {
        if (state == State) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    static async Task Delay(TimeSpan delay, CancellationToken ct)
    {
        try { await Task.Delay(delay, ct); }
        catch (OperationCanceledException) { }
    }

    bool HasToken => !string.IsNullOrEmpty(_secrets.ReadText(SecretKind.TeamsPairingToken));

    readonly ISecretStore _secrets;
    readonly string _appVersion;
    readonly Func<bool> _teamsRunning;
    readonly int _port;
    readonly ILogger _log;

    readonly object _lock = new();
    CancellationTokenSource? _stop;
    Task? _loop;
    ClientWebSocket? _socket;

    // Two sends at once on the same socket fail.
    readonly SemaphoreSlim _send = new(1, 1);
    /// <summary>
    /// Changed only through Interlocked.
    /// </summary>
    int _requestId;

    bool _pairRequested;
    bool _canPair;
    bool _pairPromptSent;

    string? _lastSignals;
    string? _lastLogSignals;
    Task? _logLoop;

}

/// <summary>Whether we have a token, and it's waiting on the user if we don't.</summary>
public enum TeamsPairing { NotPaired, Waiting, Paired }
