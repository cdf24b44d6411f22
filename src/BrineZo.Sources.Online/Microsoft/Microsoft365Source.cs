using System.Net;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Sources.Online.Microsoft;

/// <summary>
/// A work or school account: the Teams presence Graph reports, and, once the person consents,
/// their Outlook calendar in the shared calendar feed.
///
/// Tokens stay with the sign-in class; this source only asks for them silently before each read.
/// A problem other than a passing error stops the reads until the next sign-in.
/// </summary>
public sealed class Microsoft365Source : IStatusSource, ISettingsAware, IAsyncDisposable
{
    public static readonly TimeSpan PresenceInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CalendarInterval = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan LookBack = TimeSpan.FromHours(1);
    public static readonly TimeSpan LookAhead = TimeSpan.FromHours(24);

    private readonly IMicrosoftAuth _auth;
    private readonly GraphClient _graph;
    private readonly CalendarFeed _feed;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly object _lock = new();
    private readonly SemaphoreSlim _poll = new(1, 1);
    private AppSettings _settings;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private DateTimeOffset _nextPresence;
    private DateTimeOffset _nextCalendar;
    private string? _lastReport;

    public Microsoft365Source(IMicrosoftAuth auth, GraphClient graph, CalendarFeed feed, AppSettings settings,
        TimeProvider? time = null, ILogger<Microsoft365Source>? logger = null)
    {
        _auth = auth;
        _graph = graph;
        _feed = feed;
        _settings = settings;
        _time = time ?? TimeProvider.System;
        _log = (ILogger?)logger ?? NullLogger.Instance;
        State = Describe();
    }

    public SourceKind Kind => SourceKind.Microsoft365;
    public SourceState State { get; private set; }
    public bool Configured => _auth.Configured;

    /// <summary>The cached account, refreshed on start, on every poll and on sign-in or sign-out.</summary>
    public MsAccount? Account { get; private set; }

    /// <summary>The sign-in and presence problem; None while all is well.</summary>
    public MsProblem Problem { get; private set; }

    /// <summary>The calendar's own problem, apart from presence, since it takes a consent of its own.</summary>
    public MsProblem CalendarProblem { get; private set; }

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported;
    public event Action<SourceState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (_loop is not null) return Task.CompletedTask;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }

        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? stop;
        Task? loop;
        lock (_lock) { stop = _stop; loop = _loop; _stop = null; _loop = null; }
        if (stop is null || loop is null) return;
        stop.Cancel();
        await loop;
        stop.Dispose();
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>A switched toggle or new keywords take effect at the next tick.</summary>
    public void SettingsChanged(AppSettings settings)
    {
        _settings = settings;
        _nextPresence = _nextCalendar = DateTimeOffset.MinValue;
    }

    /// <summary>Interactive sign-in; a cancelled one leaves everything as it was.</summary>
    public async Task<MsProblem> SignInAsync(CancellationToken ct = default)
    {
        var token = await _auth.SignInAsync(ct);
        if (token.Problem == MsProblem.Cancelled) return MsProblem.Cancelled;
        Problem = token.Problem;
        _log.LogInformation("Microsoft sign-in: {Problem}", Problem);
        _nextPresence = _nextCalendar = DateTimeOffset.MinValue;
        await PollOnceAsync(ct);
        Publish();
        return Problem;
    }

    public async Task SignOutAsync()
    {
        await _auth.SignOutAsync();
        Account = null;
        Problem = CalendarProblem = MsProblem.None;
        Report([]);
        _feed.Remove(CalendarProvider.Outlook);
        _log.LogInformation("Signed out of Microsoft");
        Publish();
    }

    /// <summary>Asks for the calendar scope; the caller turns the calendar on once this says None.</summary>
    public async Task<MsProblem> AddCalendarConsentAsync(CancellationToken ct = default)
    {
        var token = await _auth.AddCalendarConsentAsync(ct);
        CalendarProblem = token.Problem;
        _nextCalendar = DateTimeOffset.MinValue;
        Publish();
        return token.Problem;
    }

    /// <summary>Reads presence and calendar when each is due and wanted.</summary>
    public async Task PollOnceAsync(CancellationToken ct = default)
    {
        await _poll.WaitAsync(ct);
        try
        {
            if (!_auth.Configured) return;
            Account = await _auth.GetAccountAsync();
            var m = _settings.Sources.Microsoft;
            if (Account is null || Problem is not (MsProblem.None or MsProblem.Error))
            {
                Report([]);
                _feed.Remove(CalendarProvider.Outlook);
                return;
            }

            var now = _time.GetUtcNow();
            if (!m.UsePresence) Report([]);
            else if (now >= _nextPresence) await PresenceAsync(now, ct);
            if (!m.UseCalendar) _feed.Remove(CalendarProvider.Outlook);
            else if (now >= _nextCalendar) await CalendarAsync(now, ct);
        }
        finally
        {
            _poll.Release();
            Publish();
        }
    }

    private async Task PresenceAsync(DateTimeOffset now, CancellationToken ct)
    {
        _nextPresence = now + PresenceInterval;
        var token = await _auth.GetTokenSilentAsync(MsScopes.Presence, ct);
        if (token.AccessToken is null)
        {
            Problem = token.Problem;
            Report([]);
            return;
        }

        try
        {
            var presence = await _graph.GetPresenceAsync(token.AccessToken, ct);
            Problem = MsProblem.None;
            // The level map knows Graph's activities; one it doesn't know falls back to the availability.
            Report([Signal.TeamsPresence.Activities.Contains(presence.Activity) ? presence.Activity : presence.Availability]);
        }
        catch (GraphException e) when (e.Status == HttpStatusCode.TooManyRequests)
        {
            _nextPresence = now + (e.RetryAfter ?? TimeSpan.FromSeconds(60));
        }
        catch (GraphException e)
        {
            _log.LogInformation("Graph presence read failed: {Status} ({Code})", (int)e.Status, e.Message);
            Problem = Classify(e.Status);
            // A passing error leaves the last presence standing; a lost permission clears it.
            if (Problem != MsProblem.Error) Report([]);
        }
        catch (HttpRequestException)
        {
            // Offline; the next tick tries again.
        }
    }

    private async Task CalendarAsync(DateTimeOffset now, CancellationToken ct)
    {
        _nextCalendar = now + CalendarInterval;
        var token = await _auth.GetTokenSilentAsync(MsScopes.Calendar, ct);
        if (token.AccessToken is null)
        {
            CalendarProblem = token.Problem;
            _feed.Remove(CalendarProvider.Outlook);
            return;
        }

        try
        {
            var events = await _graph.GetCalendarViewAsync(token.AccessToken, now - LookBack, now + LookAhead,
                _settings.Calendar.FocusKeywords, ct);
            CalendarProblem = MsProblem.None;
            _feed.Update(CalendarProvider.Outlook, events);
        }
        catch (GraphException e)
        {
            _log.LogInformation("Graph calendar read failed: {Status} ({Code})", (int)e.Status, e.Message);
            if (e.Status == HttpStatusCode.TooManyRequests)
            {
                _nextCalendar = now + (e.RetryAfter ?? TimeSpan.FromSeconds(60));
                return;
            }

            // The events already in the feed stay through a passing error.
            CalendarProblem = Classify(e.Status);
            if (CalendarProblem != MsProblem.Error) _feed.Remove(CalendarProvider.Outlook);
        }
        catch (HttpRequestException)
        {
        }
    }

    private static MsProblem Classify(HttpStatusCode status) => status switch
    {
        HttpStatusCode.Unauthorized => MsProblem.NeedsSignInAgain,
        HttpStatusCode.Forbidden => MsProblem.NotGranted,
        _ => MsProblem.Error,
    };

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                _log.LogWarning("Microsoft 365 poll crashed: {Error}", e.GetType().Name);
            }

            // Short ticks, so a sign-in or a switched toggle shows within seconds; the due times
            // keep Graph at one read per interval.
            try { await Task.Delay(TimeSpan.FromSeconds(5), _time, ct); }
            catch (OperationCanceledException) { }
        }
    }

    private void Report(IReadOnlyCollection<string> signals)
    {
        var key = string.Join(",", signals);
        if (key == _lastReport) return;
        _lastReport = key;
        Reported?.Invoke(SourceId.TeamsPresence, signals);
    }

    private void Publish()
    {
        var state = Describe();
        if (state == State) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    private SourceState Describe() => Problem switch
    {
        _ when !_auth.Configured => new SourceState(Kind, SourceHealth.NotSetUp, "Not available yet"),
        MsProblem.PersonalAccount => new SourceState(Kind, SourceHealth.NeedsSignIn, "Work or school account needed",
            "Personal Microsoft accounts can't share Teams status"),
        MsProblem.NeedsAdminApproval => new SourceState(Kind, SourceHealth.Blocked, "Needs admin approval",
            "Your IT team has to approve BrineZo"),
        MsProblem.Blocked => new SourceState(Kind, SourceHealth.Blocked, "Blocked by your organization",
            "Your organization doesn't let outside apps read Teams status"),
        MsProblem.NeedsSignInAgain or MsProblem.NotGranted => new SourceState(Kind, SourceHealth.NeedsSignIn,
            "Needs sign-in again", "Microsoft 365 needs you to sign in again"),
        _ when Account is null => new SourceState(Kind, SourceHealth.NotSetUp, "Not signed in"),
        MsProblem.Error => new SourceState(Kind, SourceHealth.Error, "Error", "Microsoft 365 couldn't be read; it will retry"),
        _ => new SourceState(Kind, SourceHealth.Ok, "Signed in as " + Account.Name),
    };
}
