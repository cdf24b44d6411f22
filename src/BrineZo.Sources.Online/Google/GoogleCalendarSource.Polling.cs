using System.Net.Sockets;
using BrineZo.Core.Calendar;
using BrineZo.Sources.Online.Auth;
using Microsoft.Extensions.Logging;

namespace BrineZo.Sources.Online.Google;

public sealed partial class GoogleCalendarSource
{
    public async Task StopAsync()
    {
        CancellationTokenSource? stop;
        Task? loop;
        // Both are cleared under the lock, so a second stop returns early and a start runs a fresh loop.
        lock (_lock) { stop = _stop; loop = _loop; _stop = null; _loop = null; }
        if (stop is null || loop is null) return;
        stop.Cancel();
        // RunAsync ends on its own cancellation, so this await completes normally.
        await loop;
        stop.Dispose();
    }

    /// <summary>
    /// Reads the calendar when a read is due and hands its events to the feed. Failures push the
    /// next read back, doubling up to <see cref="MaxBackoff"/>; a lost sign-in or a missing
    /// permission stops reading until the next sign-in.
    /// </summary>
    public async Task PollOnceAsync(CancellationToken ct = default)
    {
        // One read at a time; a pass that finds one running leaves it to finish.
        if (!await _poll.WaitAsync(0, ct)) return;
        try
        {
            var now = _time.GetUtcNow();
            var stored = Load();
            if (!_auth.Configured || stored is null || now < NextPoll
                || Problem is GoogleProblem.NeedsSignInAgain or GoogleProblem.NotGranted)
            {
                return;
            }

            var generation = Volatile.Read(ref _generation);
            try
            {
                var read = await ReadAsync(stored, now, generation, false, ct);
                // A sign-out during the read leaves its events out of the feed.
                if (generation == Volatile.Read(ref _generation)) Accept(read, now, generation);
            }
            catch (GoogleException e)
            {
                Problem = e.Problem;
                _log.LogInformation("Google Calendar read failed: {Problem} ({Code})", e.Problem, Safe(e.Code));
                Backoff(now, e.RetryAfter);
                if (e.Problem is GoogleProblem.NeedsSignInAgain or GoogleProblem.NotGranted)
                {
                    _accessToken = null;
                    _events = Array.Empty<CalendarEvent>();
                    _fetched = false;
                    _feed.Remove(CalendarProvider.Google);
                }
            }
            // Offline, a timeout, or a sign-out that abandoned the read: only the schedule moves.
            catch (Exception e) when (e is HttpRequestException || (e is OperationCanceledException && !ct.IsCancellationRequested))
            {
                Backoff(now, null);
            }

            Publish();
        }
        finally
        {
            _poll.Release();
        }
    }

    /// <summary>
    /// Browser sign-in with PKCE through a loopback redirect. The account is stored only after its
    /// calendar has been read once, so a stored sign-in is one that works.
    /// </summary>
    public async Task<GoogleProblem> SignInAsync(CancellationToken ct = default)
    {
        if (!_auth.Configured)
        {
            return GoogleProblem.Error;
        }

        try
        {
            using var loopback = new OAuthLoopback();
            var pkce = Pkce.Create();
            var state = Pkce.NewState();
            // Google's installed-app flow takes any port on the loopback address.
            var redirect = loopback.RedirectUri("google", "127.0.0.1");
            _openBrowser(_auth.AuthorizeUri(redirect, state, pkce));
            var callback = await loopback.WaitAsync(state, SignInTimeout, ct);
            if (callback.Error is { } error)
            {
                _log.LogInformation("Google sign-in not finished: {Error}", Safe(error));
                // Declining the consent screen without an account means no permission; with one, it changes nothing.
                Problem = error != "access_denied" ? GoogleProblem.Error : Load() is null ? GoogleProblem.NotGranted : Problem;
                Publish();
                return error == "access_denied" ? GoogleProblem.NotGranted : GoogleProblem.Error;
            }

            var now = _time.GetUtcNow();
            var grant = await _auth.ExchangeAsync(callback.Code, redirect, pkce, now, ct);
            // Google lets the person untick the calendar on its consent screen.
            if (!grant.HasCalendarScope && grant.Scope.Length > 0)
            {
                throw new GoogleException(GoogleProblem.NotGranted, "scope_missing");
            }

            var read = await _api.GetEventsAsync(grant.AccessToken, now - LookBack, now + LookAhead,
                _settings.Calendar.FocusKeywords, ct);
            int generation;
            lock (_tokens)
            {
                // A refresh still running for an earlier session fails its SaveIfCurrent check.
                generation = Interlocked.Increment(ref _generation);
                Save(new GoogleStoredTokens(grant.RefreshToken, read.CalendarName));
            }

            _accessToken = grant.AccessToken;
            _accessExpires = grant.ExpiresAt;
            Accept(read, now, generation);
            _log.LogInformation("Signed in to Google Calendar");
            Publish();
            return GoogleProblem.None;
        }
        catch (GoogleException e)
        {
            Problem = e.Problem;
            _log.LogInformation("Google sign-in failed: {Problem} ({Code})", e.Problem, Safe(e.Code));
            Publish();
            return e.Problem;
        }
        catch (OperationCanceledException)
        {
            // Cancelled or timed out: the published state stays as it was.
            return GoogleProblem.Error;
        }
        catch (SocketException e)
        {
            _log.LogWarning("Google sign-in couldn't open its loopback port: {Error}", e.SocketErrorCode);
            return GoogleProblem.Error;
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            _log.LogWarning("Google sign-in failed: {Error}", e.GetType().Name);
            return GoogleProblem.Error;
        }
    }

    private void Accept(GoogleCalendarRead read, DateTimeOffset now, int generation)
    {
        _events = read.Events;
        _fetched = true;
        _failures = 0;
        Problem = GoogleProblem.None;
        NextPoll = now + PollInterval;
        _feed.Update(CalendarProvider.Google, read.Events);
        if (Load() is { } stored)
        {
            SaveIfCurrent(generation, stored with { CalendarName = read.CalendarName });
        }
    }

    /// <summary>The poll interval doubled per failure in a row, capped; Google's own wait wins when longer.</summary>
    private void Backoff(DateTimeOffset now, TimeSpan? retryAfter)
    {
        _failures++;
        var wait = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, PollInterval.Ticks << Math.Min(_failures - 1, 10)));
        NextPoll = now + (retryAfter > wait ? retryAfter.Value : wait);
    }
}
