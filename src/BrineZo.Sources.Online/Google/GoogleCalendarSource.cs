/*
 * Keeps a Google Calendar connection going and turns nearby events into a status line for display.
 * StartAsync launches a background loop that polls, waits ten seconds and repeats until cancelled.
 * Reads go through ReadAsync, which refreshes the in-memory access token when needed, saves a
 * rotated refresh token and retries once after a sign-in rejection. The stored token JSON is the
 * shared state, and a generation counter bumped by SignOutAsync stops any refresh already under
 * way from writing tokens back after sign-out. Publish rebuilds the state from Describe and raises
 * StateChanged only when it differs.
 */
using System.Globalization;
using System.Text.Json;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Sources.Online.Auth;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Sources.Online.Google;

/// <summary>
/// Reads the events around now from someone's Google Calendar and turns the ones that mean
/// they're busy into a state.
///
/// Everything the source remembers about the account lives in the secret store as one piece
/// of JSON under <see cref="SecretKind.GoogleTokens"/>: the refresh token and the name
/// of the calendar.
///
/// The access token is only ever held in memory and is refreshed 5 minutes before expiry.
/// </summary>
public sealed partial class GoogleCalendarSource : IStatusSource, IAsyncDisposable, ISettingsAware
{
    public static readonly TimeSpan PollInterval = TimeSpan.FromMinutes(1);
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Together with LookAhead this sets the query window, so at 10:00 events are requested from
    /// 09:00 to 10:00 the next day.
    /// </summary>
    public static readonly TimeSpan LookBack = TimeSpan.FromHours(1);
    public static readonly TimeSpan LookAhead = TimeSpan.FromHours(24);

    private readonly GoogleOAuthClient _auth;
    private readonly GoogleCalendarClient _api;
    private readonly ISecretStore _secrets;
    private readonly CalendarFeed _feed;
    private readonly Action<Uri> _openBrowser;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private AppSettings _settings;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private string? _accessToken;
    private DateTimeOffset _accessExpires;
    private bool _fetched;
    private int _failures;
    /// <summary>
    /// Bumped on every sign-out; work that captured an older value is refused by SaveIfCurrent.
    /// </summary>
    private int _generation;
    private readonly object _lock = new();
    /// <summary>
    /// Serializes token reads and writes against sign-out, separately from _lock, which only guards
    /// starting the loop.
    /// </summary>
    private readonly object _tokens = new();
    private readonly SemaphoreSlim _poll = new(1, 1);
    private IReadOnlyList<CalendarEvent> _events = Array.Empty<CalendarEvent>();

    public GoogleCalendarSource(
        GoogleOAuthClient auth,
        GoogleCalendarClient api,
        ISecretStore secrets,
        CalendarFeed feed,
        AppSettings settings,
        Action<Uri> openBrowser,
        TimeProvider? time = null,
        ILogger<GoogleCalendarSource>? log = null)
    {
        _auth = auth;
        _api = api;
        _secrets = secrets;
        _feed = feed;
        _settings = settings;
        _openBrowser = openBrowser;
        _time = time ?? TimeProvider.System;
        _log = (ILogger?)log ?? NullLogger.Instance;
        // Computed here so State is meaningful before StartAsync; Describe reads the secret store.
        State = Describe();
    }

    public SourceKind Kind => SourceKind.Google;

    public SourceState State { get; private set; }

    public bool Configured => _auth.Configured;

    public GoogleProblem Problem { get; private set; }

    /// <summary>
    /// Reads the secret store on every access rather than caching.
    /// </summary>
    public bool SignedIn =>
        Load() is not null && Problem is not (GoogleProblem.NeedsSignInAgain or GoogleProblem.NotGranted);

    public string? Account => Load()?.CalendarName;

    public DateTimeOffset NextPoll { get; private set; }

    public event Action<SourceId, IReadOnlyCollection<string>>? Reported
    {
        // Handlers are discarded, so subscribing to Reported has no effect.
        add { }
        remove { }
    }

    public event Action<SourceState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            // Starting again while a loop exists does nothing.
            if (_loop is not null)
            {
                return Task.CompletedTask;
            }

            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            // CancellationToken.None lets the task always start; stopping is seen only through the
            // token passed into RunAsync.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }

        Publish();
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }

    public void SettingsChanged(AppSettings settings)
    {
        // Compares the keyword lists in order, so reordering them counts as a change; the keywords
        // feed the event query, hence the poll reset.
        var focusChanged = !settings.Calendar.FocusKeywords.SequenceEqual(_settings.Calendar.FocusKeywords);
        _settings = settings;
        if (focusChanged)
        {
            NextPoll = DateTimeOffset.MinValue;
        }

        Publish();
    }

    public async Task SignOutAsync()
    {
        GoogleStoredTokens? stored;
        lock (_tokens)
        {
            // Bumping the generation inside the same lock as SaveIfCurrent means a concurrent save
            // either finishes before the delete or sees the new value and returns false.
            Interlocked.Increment(ref _generation);
            stored = Load();
            _secrets.Delete(SecretKind.GoogleTokens);
        }

        _accessToken = null;
        _events = Array.Empty<CalendarEvent>();
        _fetched = false;
        Problem = GoogleProblem.None;
        _feed.Remove(CalendarProvider.Google);
        Publish();

        // Local state is already cleared, so if revoking throws or times out after ten seconds the
        // exception reaches the caller but the source stays signed out.
        if (stored is not null)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await _auth.RevokeAsync(stored.RefreshToken, cts.Token);
        }

        _log.LogInformation("Signed out of Google Calendar");
    }

    private async Task<GoogleCalendarRead> ReadAsync(
        GoogleStoredTokens stored, DateTimeOffset now, int generation, bool retried, CancellationToken ct)
    {
        var accessToken = _accessToken;
        // Refreshes when no token is held or fewer than five minutes remain, e.g. expiry at 10:04
        // with now 10:00 leaves 4 minutes, so it refreshes.
        if (accessToken is null || _accessExpires - now < TimeSpan.FromMinutes(5))
        {
            var grant = await _auth.RefreshAsync(stored.RefreshToken, now, ct);
            // An empty scope string is treated as unreported, so only a non-empty scope lacking
            // calendar access is rejected.
            if (!grant.HasCalendarScope && grant.Scope.Length > 0)
            {
                throw new GoogleException(GoogleProblem.NotGranted, "scope_missing");
            }

            accessToken = _accessToken = grant.AccessToken;
            _accessExpires = grant.ExpiresAt;

            var rotated = grant.RefreshToken;
            if (rotated is not null && rotated != stored.RefreshToken)
            {
                stored = stored with { RefreshToken = rotated };
            }

            // False means a sign-out happened since the generation was captured, so the refreshed
            // tokens are dropped and the read ends as a cancellation rather than an error.
            if (!SaveIfCurrent(generation, stored))
            {
                throw new OperationCanceledException("signed out during the refresh");
            }
        }

        try
        {
            return await _api.GetEventsAsync(
                accessToken, now - LookBack, now + LookAhead, _settings.Calendar.FocusKeywords, ct);
        }
        catch (GoogleException e) when (e.Problem == GoogleProblem.NeedsSignInAgain && !retried)
        {
            // The cached token is cleared only if no sign-out intervened, and the single retry
            // then refreshes; a second rejection propagates because retried is true.
            if (generation == Volatile.Read(ref _generation))
            {
                _accessToken = null;
            }

            return await ReadAsync(stored, now, generation, true, ct);
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await PollOnceAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the loop; any other exception is logged by type name only and
                // polling continues.
                break;
            }
            catch (Exception e)
            {
                _log.LogWarning("Google Calendar poll crashed: {Error}", e.GetType().Name);
            }

            try
            {
                // The delay uses the injected TimeProvider; a cancelled delay is swallowed and the
                // while condition then exits.
                await Task.Delay(TimeSpan.FromSeconds(10), _time, ct);
            }
            catch (OperationCanceledException)
            {
            }
        }
    }

    private GoogleStoredTokens? Load()
    {
        var json = _secrets.ReadText(SecretKind.GoogleTokens);
        if (json is null)
        {
            return null;
        }

        try
        {
            var tokens = JsonSerializer.Deserialize<GoogleStoredTokens>(json);
            // A record with a missing or empty refresh token counts as not signed in, as does
            // malformed JSON.
            return tokens is { RefreshToken.Length: > 0 } ? tokens : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private bool SaveIfCurrent(int generation, GoogleStoredTokens tokens)
    {
        lock (_tokens)
        {
            if (generation != Volatile.Read(ref _generation))
            {
                return false;
            }

            // Writes only when the refresh token or calendar name differs from what is stored.
            if (Load()?.RefreshToken != tokens.RefreshToken || Load()?.CalendarName != tokens.CalendarName)
            {
                Save(tokens);
            }

            return true;
        }
    }

    private void Save(GoogleStoredTokens tokens)
    {
        _secrets.WriteText(SecretKind.GoogleTokens, JsonSerializer.Serialize(tokens));
    }

    private static string Safe(string text)
    {
        // Keeps text of at most 64 ASCII letters, digits, hyphens or underscores, so
        // "invalid_grant" passes while "bad grant" becomes "other".
        if (text.Length > 64 || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
        {
            return "other";
        }

        return text;
    }

    private void Publish()
    {
        var state = Describe();
        // Listeners hear nothing when the recomputed state equals the current one.
        if (state == State)
        {
            return;
        }

        State = state;
        StateChanged?.Invoke(state);
    }

    private SourceState Describe()
    {
        if (!_auth.Configured)
        {
            return new SourceState(Kind, SourceHealth.NotSetUp, "Not available yet", null);
        }

        // NotGranted is checked before tokens are loaded, so the permission message shows even
        // when nothing is stored.
        if (Problem == GoogleProblem.NotGranted)
        {
            return new SourceState(Kind, SourceHealth.NeedsSignIn, "Calendar permission not given",
                "Sign in to Google again and allow BrineZo to see your calendar events");
        }

        var stored = Load();
        if (stored is null)
        {
            return new SourceState(Kind, SourceHealth.NotSetUp, "Not signed in", null);
        }

        if (Problem == GoogleProblem.NeedsSignInAgain)
        {
            return new SourceState(Kind, SourceHealth.NeedsSignIn, "Needs sign-in again",
                "Google Calendar needs you to sign in again");
        }

        if (Problem == GoogleProblem.Error)
        {
            return new SourceState(Kind, SourceHealth.Error, "Error",
                "Google Calendar couldn't be read; it will retry");
        }

        // Until the first successful read, the account name stands in for an event summary.
        if (!_fetched)
        {
            var name = stored.CalendarName;
            return new SourceState(Kind, SourceHealth.Ok, name is not null ? "Signed in as " + name : "Signed in", null);
        }

        // A fresh feed holding only these events is evaluated, leaving the shared _feed untouched.
        var feed = new CalendarFeed();
        feed.Update(CalendarProvider.Google, _events);
        var current = feed.Evaluate(_time.GetUtcNow(), SettingsMapping.ToCalendarRules(_settings));

        // Focus wins over out of office, which wins over busy, giving e.g. "Busy until 3:30 PM";
        // with no end time the text is "Free now".
        var text = current.Until is { } until
            ? (current.Signals.Contains("Focus") ? "Focus"
                : current.Signals.Contains("OutOfOffice") ? "Out of office"
                : "Busy") + " until " + Clock(until)
            : "Free now";

        return new SourceState(Kind, SourceHealth.Ok, text, null);
    }

    /// <summary>
    /// Uses the short time pattern in the local time zone and the current culture.
    /// </summary>
    private static string Clock(DateTimeOffset at) =>
        at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);
}

/// <summary>A sign-in or read that failed in a way the person can act on.</summary>
public sealed class GoogleException(GoogleProblem problem, string code, TimeSpan? retryAfter = null) : Exception(code)
{
    /// <summary>
    /// Code doubles as the exception message passed to the base constructor.
    /// </summary>
    public GoogleProblem Problem { get; } = problem;

    /// <summary>Google's own error code when there is one, for an about page.</summary>
    public string Code { get; } = code;

    /// <summary>How long Google asked to wait before the next attempt, when it did.</summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
