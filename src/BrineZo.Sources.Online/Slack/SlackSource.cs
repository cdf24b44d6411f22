/*
 * Turns a Slack sign-in into status signals. SignInAsync runs the browser PKCE flow through a
 * loopback redirect and saves the tokens in the secret store. A background loop started by
 * StartAsync calls PollOnceAsync, which refreshes the token near expiry, reads huddle and Do Not
 * Disturb, and reports Huddle and Dnd signals. Tokens are not held in fields: each Load reads and
 * parses the stored secret again. _problem, _status and the stored tokens together decide the
 * SourceState that Describe builds, and Report and Publish raise events only when the signals or
 * the state differ from the last ones sent.
 */
using System.Text.Json;
using BrineZo.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Sources.Online.Slack;

/// <summary>
/// Slack's huddle and Do Not Disturb as a source. Reports nothing until an app id is configured
/// and a user has signed in.
/// </summary>
public sealed partial class SlackSource : Core.Sources.IStatusSource, IAsyncDisposable
{
    /// <summary>
    /// Slack is asked at most once per PollInterval. The loop wakes every 5 seconds, so a poll runs
    /// on the first wake at or after the due time.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private readonly SlackClient _client;
    private readonly Core.ISecretStore _secrets;
    private readonly Action<Uri> _openBrowser;
    private readonly int _redirectPort;
    private readonly TimeProvider _time;
    private readonly ILogger _log;

    /// <summary>
    /// _stop and _loop are set once, by StartAsync under _lock.
    /// </summary>
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private readonly object _lock = new();
    /// <summary>
    /// Holds the last failure kind. NeedsSignInAgain and NeedsAdminApproval halt polling until a
    /// sign-in or sign-out resets it to None.
    /// </summary>
    private SlackProblem _problem = SlackProblem.None;
    private SlackStatus? _status;
    /// <summary>
    /// The earliest time the next poll may call Slack. Its default value and MinValue both let the
    /// first poll run at once.
    /// </summary>
    private DateTimeOffset _next;
    /// <summary>
    /// The comma-joined signals last reported. It starts as null so that even a first empty report
    /// is raised.
    /// </summary>
    private string? _lastReport;

    public SlackSource(
        SlackClient client,
        Core.ISecretStore secrets,
        Action<Uri> openBrowser,
        int redirectPort = 0,
        TimeProvider? time = null,
        ILogger<SlackSource>? log = null)
    {
        _client = client;
        _secrets = secrets;
        _openBrowser = openBrowser;
        _redirectPort = redirectPort;
        _time = time ?? TimeProvider.System;
        _log = (ILogger?)log ?? NullLogger.Instance;
        // Computed at construction so State is valid before any event is raised; this already
        // reads the secret store.
        State = Describe();
    }

    public Core.Sources.SourceKind Kind => Core.Sources.SourceKind.Slack;
    public Core.Sources.SourceState State { get; private set; }
    public bool Configured => _client.Configured;
    /// <summary>
    /// Each read loads and parses the stored tokens again.
    /// </summary>
    public string? Workspace => Load()?.Team;
    /// <summary>
    /// A stored token with a pending sign-in, admin or error problem reads as not signed in.
    /// </summary>
    public bool SignedIn => Load() is not null && _problem == SlackProblem.None;

    public event Action<Core.SourceId, IReadOnlyCollection<string>>? Reported;
    public event Action<Core.Sources.SourceState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        // A second call finds _loop already set and returns without starting another loop.
        lock (_lock)
        {
            if (_loop is not null)
            {
                return Task.CompletedTask;
            }
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            // The loop receives only the stop token, so cancelling the caller's token does not end
            // it.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
        Publish();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens Slack's authorize page and waits for the redirect. The five minute bound concerns
    /// finishing a sign-in, because a page left open cannot hold the app or its port.
    /// </summary>
    public async Task<SlackProblem> SignInAsync(CancellationToken ct = default)
    {
        // Without a client id there is nothing to send to Slack, so no port is opened.
        if (!_client.Configured)
        {
            return SlackProblem.Error;
        }
        try
        {
            // Disposing the loopback at the end of the try frees the port whether sign-in succeeds
            // or fails.
            using var loopback = new Auth.OAuthLoopback(_redirectPort);
            var pkce = Auth.Pkce.Create();
            string state = Auth.Pkce.NewState();
            var redirect = loopback.RedirectUri("slack", "localhost");

            _openBrowser(_client.AuthorizeUri(redirect, state, pkce));
            var callback = await loopback.WaitAsync(state, SignInTimeout, ct);

            // A redirect error is recorded as _problem, so an admin block halts polling and shows
            // as Blocked.
            if (callback.Error is { } error)
            {
                _problem = SlackClient.FromRedirectError(error);
                _log.LogInformation("Slack sign-in not finished: {Error}", error);
                Publish();
                return _problem == SlackProblem.Cancelled && Load() is null ? SlackProblem.Cancelled : _problem;
            }

            // The exchange reuses the redirect and PKCE pair that built the authorize address,
            // because the token request has to match them.
            var tokens = await _client.ExchangeAsync(callback.Code, redirect, pkce, _time.GetUtcNow(), ct);
            Save(tokens);
            _problem = SlackProblem.None;
            // Clears any back-off so the PollOnceAsync right after sign-in reaches Slack at once
            // and the state shows real status.
            _next = DateTimeOffset.MinValue;
            _log.LogInformation("Signed in to Slack");

            await PollOnceAsync(ct);
            Publish();
            return SlackProblem.None;
        }
        catch (SlackException e)
        {
            _problem = e.Problem;
            _log.LogInformation("Slack sign-in failed: {Code}", e.Code);
            Publish();
            return e.Problem;
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves _problem and State unchanged.
            return SlackProblem.Cancelled;
        }
        catch (System.Net.Sockets.SocketException e)
        {
            _log.LogWarning("Slack sign-in couldn't open its loopback port: {Error}", e.SocketErrorCode);
            return SlackProblem.Error;
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or IOException)
        {
            _log.LogWarning("Slack sign-in failed: {Error}", e.GetType().Name);
            return SlackProblem.Error;
        }
    }

    public void SignOut()
    {
        // Once the secret is removed, Load returns null, which Describe reports as Not signed in
        // and which stops polling.
        _secrets.Delete(Core.SecretKind.SlackTokens);
        _problem = SlackProblem.None;
        _status = null;
        // The empty report lets consumers drop any Huddle or Dnd signal from the last poll.
        Report([]);
        Publish();
        _log.LogInformation("Signed out of Slack");
    }

    public async Task PollOnceAsync(CancellationToken ct = default)
    {
        var tokens = Load();
        var now = _time.GetUtcNow();
        // Skips the poll when there are no tokens, on a dead sign-in or admin block, and before
        // _next. An ordinary Error does not block, so it is retried each interval.
        if (tokens is null || _problem is SlackProblem.NeedsSignInAgain or SlackProblem.NeedsAdminApproval || now < _next)
        {
            return;
        }
        // Set before Slack is called, so a failed or slow poll still waits the full interval.
        _next = now + PollInterval;
        try
        {
            // Refresh five minutes ahead of the expiry rather than one poll interval ahead, so a
            // refresh is not attempted once per tick in the final seconds.
            if (tokens.ExpiresAt is { } expiresAt && expiresAt - now < TimeSpan.FromMinutes(5))
            {
                tokens = await _client.RefreshAsync(tokens, now, ct);
                Save(tokens);
            }

            // Success clears any earlier problem, including one left by a failed sign-in.
            _status = await _client.GetStatusAsync(tokens, now, ct);
            _problem = SlackProblem.None;

            // The order is fixed, Huddle then Dnd, so the same status gives the same key in Report
            // and raises no repeated event.
            var signals = new List<string>();
            if (_status.InHuddle)
            {
                signals.Add("Huddle");
            }
            if (_status.DoNotDisturb)
            {
                signals.Add("Dnd");
            }
            Report(signals);
        }
        catch (SlackException e) when (e.Problem == SlackProblem.RateLimited)
        {
            // A rate limit keeps _problem and the last signals and only pushes _next back, by the
            // server's delay or by 60 seconds.
            _next = now + (e.RetryAfter ?? TimeSpan.FromSeconds(60));
        }
        catch (SlackException e)
        {
            _problem = e.Problem;
            _log.LogInformation("Slack poll failed: {Code}", e.Code);
            // Only a dead sign-in clears the signals; after other errors the last reported signals
            // stay in place.
            if (e.Problem == SlackProblem.NeedsSignInAgain)
            {
                Report([]);
            }
        }
        catch (HttpRequestException)
        {
            // Offline or DNS; nothing to show yet.
        }
        Publish();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(ct);
            }
            // Only a stop ends the loop; a request that timed out is cancelled too, and is a
            // failed poll like any other.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // Any other failure is logged and the loop keeps going, so one bad poll does not
                // stop the source.
                _log.LogError(e, "Slack poll crashed");
            }
            try
            {
                // The delay runs on _time, so a test TimeProvider controls the loop's pace.
                await Task.Delay(TimeSpan.FromSeconds(5), _time, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Missing stored JSON and unparseable stored JSON both count as not signed in.
    /// </summary>
    private SlackTokens? Load()
    {
        var text = _secrets.ReadText(Core.SecretKind.SlackTokens);
        if (text is null)
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<SlackTokens>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void Save(SlackTokens tokens) =>
        _secrets.WriteText(Core.SecretKind.SlackTokens, JsonSerializer.Serialize(tokens));

    private void Report(IReadOnlyCollection<string> signals)
    {
        // For example, Huddle and Dnd give the key Huddle,Dnd, and an empty list gives the empty
        // string.
        string key = string.Join(",", signals);
        if (key == _lastReport)
        {
            return;
        }
        _lastReport = key;
        Reported?.Invoke(Core.SourceId.Slack, signals);
    }

    private void Publish()
    {
        var next = Describe();
        // No event is raised when the new description equals the current State, so repeated polls
        // with the same outcome stay quiet.
        if (next == State)
        {
            return;
        }
        State = next;
        StateChanged?.Invoke(next);
    }

    /// <summary>
    /// Checks run in order: a missing client id first, then the blocking problems whether or not
    /// tokens exist. Error shows only while tokens are stored, and any other problem, such as
    /// Cancelled or RateLimited, falls through to Not signed in or Ok.
    /// </summary>
    private Core.Sources.SourceState Describe()
    {
        // Without an app id nobody can sign in.
        if (!_client.Configured)
        {
            return new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.NotSetUp, "Not available yet");
        }
        var tokens = Load();
        // Before the first successful poll _status is null, so the workspace name is shown
        // instead; a huddle takes precedence over Do Not Disturb.
        return _problem switch
        {
            SlackProblem.NeedsSignInAgain => new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.NeedsSignIn, "Needs sign-in again", Problem: "Slack needs you to sign in again"),
            SlackProblem.NeedsAdminApproval => new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.Blocked, "Needs workspace admin approval", Problem: "Your Slack workspace admin has to approve BrineZo"),
            SlackProblem.Error when tokens is not null => new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.Error, "Error", Problem: "Slack couldn't be read; it will retry"),
            _ when tokens is null => new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.NotSetUp, "Not signed in"),
            _ => new Core.Sources.SourceState(Kind, Core.Sources.SourceHealth.Ok, _status is null ? $"Signed in to {tokens.Team}"
                : _status.InHuddle ? "In a huddle" : _status.DoNotDisturb ? "Do not disturb" : "No huddle"),
        };
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}
