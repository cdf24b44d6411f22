using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrineZo.Core;
using BrineZo.Core.Calendar;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace BrineZo.Sources.Online.Calendar;

/// <summary>
/// Any secret iCalendar address: Google's "Secret address in iCal format", Outlook's
/// published ICS link, or an app-specific iCloud URL.  The URL hands its bearer every event on
/// the calendar, descriptions and attendee lists included, so it is kept in the secret store and
/// never reaches settings or logs.
///
/// Several may be added; their events merge into one calendar feed entry.
/// </summary>
public sealed class CalendarLinkSource : IStatusSource, IAsyncDisposable, ISettingsAware
{
    /// <summary>How far back and forward to keep events, for late pings and for previewing next.</summary>
    public static readonly TimeSpan LookBack = TimeSpan.FromHours(1);
    public static readonly TimeSpan LookAhead = TimeSpan.FromHours(24);

    /// <summary>Five megabytes of .ics is more than a decade of dense company calendar.</summary>
    public const long MaxBytes = 5L << 20;
    public const int MaxLinks = 10;

    /// <summary>
    /// Web defaults read property names case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly TimeSpan DefaultReadTimeout = TimeSpan.FromSeconds(30);

    private readonly ISecretStore _secrets;
    private readonly CalendarFeed _feed;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly TimeSpan _readTimeout;
    private AppSettings _settings;
    private CancellationTokenSource? _stop;
    private Task? _loop;
    private readonly SemaphoreSlim _fetch = new(1, 1);
    private readonly object _lock = new();
    private readonly Dictionary<string, LinkState> _state = new();

    public CalendarLinkSource(ISecretStore secrets, CalendarFeed feed, AppSettings settings,
        HttpClient? http = null, TimeProvider? time = null, ILogger<CalendarLinkSource>? log = null,
        TimeSpan? readTimeout = null)
    {
        _readTimeout = readTimeout ?? DefaultReadTimeout;
        _secrets = secrets;
        _feed = feed;
        _settings = settings;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        _time = time ?? TimeProvider.System;
        _log = log ?? NullLogger<CalendarLinkSource>.Instance;
        State = Describe();
    }

    /// <summary>Kind identifies the source.</summary>
    public SourceKind Kind => SourceKind.CalendarLink;
    public SourceState State { get; private set; }

    public bool HasLink => LoadLinks().Count > 0;

    /// <summary>One entry per configured link, in the order they were added.</summary>
    public IReadOnlyList<CalendarLinkInfo> Links
    {
        get
        {
            var stored = LoadLinks();
            lock (_lock)
            {
                // The secret store is read before taking the lock. Only the per-link state is read
                // under it.
                return stored.Select(l => Info(l, _state.GetValueOrDefault(l.Id))).ToList();
            }
        }
    }

    // This source has nothing to report; the event never fires.
    public event Action<SourceId, IReadOnlyCollection<string>>? Reported { add { } remove { } }
    public event Action<SourceState>? StateChanged;

    public Task StartAsync(CancellationToken ct = default)
    {
        CancellationToken token;
        lock (_lock)
        {
            if (_loop is not null) return Task.CompletedTask;
            _stop = new CancellationTokenSource();
            token = _stop.Token;
            // The loop is started with CancellationToken.None and ends only through _stop.
            _loop = Task.Run(() => RunAsync(token), CancellationToken.None);
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        CancellationTokenSource? stop;
        Task? loop;
        // Both fields are cleared under the lock, so a second StopAsync returns early and
        // StartAsync can start a fresh loop.
        lock (_lock) { stop = _stop; loop = _loop; _stop = null; _loop = null; }
        if (stop is null || loop is null) return;
        // A fetch can sit in an HTTP request or a slow read; cancelling lets it give up so
        // Quit stays bounded.
        stop.Cancel();
        // RunAsync swallows its own cancellation, so this await completes normally.
        await loop;
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    /// <summary>Fresh parse of the cached documents when filter settings change; no re-download.</summary>
    public void SettingsChanged(AppSettings settings)
    {
        // Only a change in the keyword list, compared in order, triggers a reparse. Other settings
        // changes only refresh the status.
        var keywordsChanged = !settings.Calendar.FocusKeywords.SequenceEqual(_settings.Calendar.FocusKeywords);
        _settings = settings;
        if (keywordsChanged) Reparse();
        Publish(Describe());
    }

    /// <summary>Check an address without storing it.</summary>
    public async Task<CalendarLinkCheck> TestAsync(string? text, CancellationToken ct = default)
    {
        var url = Validation.CalendarUrl(text, out var problem);
        if (url is null) return new CalendarLinkCheck(false, problem);

        HttpResponseMessage response;
        try
        {
            response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return new CalendarLinkCheck(false, "Can't reach that link."); }
        catch (UriFormatException) { return new CalendarLinkCheck(false, "Not a valid address."); }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.NotFound) return new CalendarLinkCheck(false, "Calendar not found — check the link.");
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                return new CalendarLinkCheck(false, "The calendar link refused access. Check the link and your account.");
            if (!response.IsSuccessStatusCode) return new CalendarLinkCheck(false, $"The calendar link returned {(int)response.StatusCode}.");

            string body;
            try { body = await ReadLimitedAsync(response, ct); }
            catch (Exception e) when (e is IOException or InvalidDataException) { return new CalendarLinkCheck(false, "Hiccup reading that link. Try again."); }

            var now = _time.GetUtcNow();
            var keywords = _settings.Calendar.FocusKeywords;
            IReadOnlyList<CalendarEvent> events;
            try
            {
                // Parsing up to 5 MB runs on the thread pool. The token only stops a parse that
                // has not started.
                events = await Task.Run(() => IcsParser.Parse(body, now - LookBack, now + LookAhead, keywords, null), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return new CalendarLinkCheck(false, "That link answered, but not with a calendar.");
            }
            // The label comes from the host alone, since no calendar name is passed.
            return new CalendarLinkCheck(true, null, events.Count, LabelFor(url, null));
        }
    }

    /// <summary>Validate first, then store; at most ten links.</summary>
    public async Task<CalendarLinkCheck> AddAsync(string? text, CancellationToken ct = default)
    {
        var url = Validation.CalendarUrl(text, out var problem);
        if (url is null) return new CalendarLinkCheck(false, problem);

        var existing = LoadLinks();
        if (existing.Any(l => string.Equals(l.Url, url.AbsoluteUri, StringComparison.Ordinal)))
            return new CalendarLinkCheck(false, "That calendar is already added.");
        // The duplicate test comes first, so re-adding a stored link when at the cap reports the
        // duplicate rather than the cap.
        if (existing.Count >= MaxLinks) return new CalendarLinkCheck(false, $"Up to {MaxLinks} calendar links.");

        // Nothing is stored unless a full download parses as a calendar.
        var check = await TestAsync(text, ct);
        if (!check.Ok) return check;

        // Remark: Google names a calendar with its owner's email (useless), so say where it is from.
        var label = Unique(check.Label ?? url.Host, existing);
        // The id is the first 8 hex characters of a new Guid, e.g. "3f2a9c1b".
        SaveLinks([.. existing, new StoredLink(Guid.NewGuid().ToString("N")[..8], url.AbsoluteUri, label)]);
        _log.LogInformation("Calendar link added ({Host})", url.Host);

        // This pass downloads every stored link, the new one included.
        await FetchAsync(ct);
        return check with { Label = label };
    }

    public void Remove(string id)
    {
        var kept = LoadLinks().Where(l => l.Id != id).ToList();
        SaveLinks(kept);
        lock (_lock) _state.Remove(id); // drop its events before the merge below
        _log.LogInformation("Calendar link removed");
        Merge();
        Publish(Describe());
    }

    /// <summary>One calendar's provider events, tied to the link it came from.</summary>
    private sealed class LinkState
    {
        public string? ETag { get; set; }
        public DateTimeOffset? LastModified { get; set; }

        /// <summary>The document itself, so a new keyword list parses it again without a fetch.</summary>
        public string? Text { get; set; }
        public IReadOnlyList<CalendarEvent> Events { get; set; } = Array.Empty<CalendarEvent>();
        public DateTimeOffset? LastOk { get; set; }
        public DateTimeOffset? FailingSince { get; set; }
        public bool NotCalendar { get; set; }
    }

    public async Task FetchAsync(CancellationToken ct = default)
    {
        var links = LoadLinks();
        if (links.Count == 0) { Merge(); Publish(Describe()); return; }

        // Whole fetch passes run one at a time. The no-link path above skips the semaphore.
        await _fetch.WaitAsync(ct);
        try
        {
            foreach (var link in links) await FetchOneAsync(link, ct);
            Merge();
        }
        finally { _fetch.Release(); }
        Publish(Describe());
    }

    private async Task FetchOneAsync(StoredLink link, CancellationToken ct)
    {
        LinkState state;
        lock (_lock) state = _state.GetValueOrDefault(link.Id) ?? (_state[link.Id] = new LinkState());

        // One link's crash must not take the others' events with it.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, link.Url);
            if (state.ETag is not null) request.Headers.TryAddWithoutValidation("If-None-Match", state.ETag);
            else if (state.LastModified is { } lm) request.Headers.IfModifiedSince = lm; // Microsoft: no ETag

            HttpResponseMessage response;
            try { response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException) { Failed(state, "can't reach the calendar link", notCalendar: false); return; }

            using (response)
            {
                // A 304 keeps the previous Text and Events and only refreshes LastOk.
                if (response.StatusCode == HttpStatusCode.NotModified) { Ok(state); return; }

                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // Google returns 404 for a wrong secret address, not 403.
                    Failed(state, "link not found — check the link", notCalendar: false);
                    return;
                }
                if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
                {
                    Failed(state, "link refused access", notCalendar: false);
                    return;
                }

                // Keep what we had; a flaky link should not blank a running "busy until".
                if (!response.IsSuccessStatusCode) { Failed(state, $"link returned {(int)response.StatusCode}", notCalendar: false); return; }

                // Text is replaced before parsing. If the parse then fails, Events stay from the
                // last good document while Text holds the new one.
                try { state.Text = await ReadLimitedAsync(response, ct); }
                catch (Exception e) when (e is IOException or InvalidDataException) { Failed(state, "hiccup reading the link", notCalendar: false); return; }

                // Cancellation passes through. Any other parse error marks the link as not a
                // calendar.
                try { Parse(state); }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    Failed(state, "not a calendar", notCalendar: true);
                    return;
                }

                // Validators are saved only after a complete body read that parsed, so a failed
                // read or parse is retried unconditionally next time.
                state.ETag = response.Headers.ETag?.Tag;
                state.LastModified = response.Content.Headers.LastModified;
                Ok(state);
            }
        }
        // Anything else that goes wrong with this link stays its own state; the cached events are kept.
        catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException or UriFormatException)
        {
            Failed(state, "hiccup reading the link", notCalendar: false);
        }
    }

    /// <summary>
    /// Parse the cached document with the current keyword list.  A malformed document throws
    /// and leaves the state's previous events in place.
    /// </summary>
    private void Parse(LinkState state)
    {
        if (state.Text is null) return;
        var now = _time.GetUtcNow();
        state.Events = IcsParser.Parse(state.Text, now - LookBack, now + LookAhead, _settings.Calendar.FocusKeywords, null);
    }

    /// <summary>Re-evaluate cached documents with new keyword filters.</summary>
    private void Reparse()
    {
        lock (_lock)
        {
            foreach (var state in _state.Values)
            {
                try { Parse(state); }
                catch (Exception e) when (e is not OperationCanceledException) { }
            }
        }
        Merge();
    }

    /// <summary>All links merge into one feed entry.</summary>
    private void Merge()
    {
        // Link ids come from storage, so state for links no longer stored never reaches the feed.
        // With zero links the feed entry is removed rather than set to an empty list.
        var ids = LoadLinks().Select(l => l.Id).ToHashSet();
        var merged = EventsOf(ids);

        if (ids.Count == 0) _feed.Remove(CalendarProvider.Link);
        else _feed.Update(CalendarProvider.Link, merged);
    }

    /// <summary>The events of the links with these ids, together; state kept for any other link is left out.</summary>
    private List<CalendarEvent> EventsOf(IReadOnlySet<string> ids)
    {
        lock (_lock)
            return _state.Where(s => ids.Contains(s.Key)).SelectMany(s => s.Value.Events).ToList();
    }

    private void Ok(LinkState state)
    {
        state.LastOk = _time.GetUtcNow();
        state.FailingSince = null;
        state.NotCalendar = false;
    }

    private void Failed(LinkState state, string reason, bool notCalendar)
    {
        // The ??= keeps the time of the first failure across repeated failures, so "Can't reach
        // since" shows when the trouble began.
        state.FailingSince ??= _time.GetUtcNow();
        state.NotCalendar = notCalendar;
        _log.LogInformation("Calendar link fetch failed: {Reason}", reason);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var lastFetch = DateTimeOffset.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = _time.GetUtcNow();
                // The interval is clamped to 1–60 minutes, so PollMinutes 0 polls every minute and
                // 240 every hour. lastFetch starts at MinValue, so the first pass always
                // downloads.
                if (now - lastFetch >= TimeSpan.FromMinutes(Math.Clamp(_settings.Sources.CalendarLink.PollMinutes, 1, 60)))
                { lastFetch = now; await FetchAsync(ct); }
                else { Reparse(); Publish(Describe()); } // keep "busy until" fresh between downloads
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            { _log.LogWarning("Calendar link poll failed: {Error}", e.GetType().Name); }
            catch (OperationCanceledException) { }

            // Ticks run every 30 s on the injected TimeProvider. Cancelling ends the wait at once,
            // and the while condition then exits.
            try { await Task.Delay(TimeSpan.FromSeconds(30), _time, ct); }
            catch (OperationCanceledException) { }
        }
    }

    private SourceState Describe()
    {
        var links = Links;
        if (links.Count == 0)
            return new SourceState(Kind, SourceHealth.NotSetUp, "Not set");

        // Name the trouble.  One stale calendar somewhere in a list of ten is the support call
        // to avoid, and the whole point of telling several calendars apart is to say which failed.
        var trouble = links.FirstOrDefault(l => l.Health == SourceHealth.Error);
        if (trouble is not null)
        {
            var first = links.Count == 1 ? trouble.Status : $"{trouble.Label}: {trouble.Status}";
            return new SourceState(Kind, SourceHealth.Error, first, $"Calendar \"{trouble.Label}\": {trouble.Status}");
        }
        // Warming is shown only when every link is warming. A mix of warming and connected links
        // reports the merged status.
        if (links.All(l => l.Health == SourceHealth.Waiting)) return new SourceState(Kind, SourceHealth.Waiting, "Checking…");

        // Show what one merged calendar would answer now, not the first link's opinion.
        // A throwaway feed evaluates the merged events without touching the shared _feed. As in
        // Merge, only links still stored count.
        var preview = new CalendarFeed();
        preview.Update(CalendarProvider.Link, EventsOf(links.Select(l => l.Id).ToHashSet()));
        var current = preview.Evaluate(_time.GetUtcNow(), _settings.ToCalendarRules());
        // Remark: "busy until busy" read as a bug; the meaning is "until the busy meeting ends".
        var status = current.Until is { } u
            ? (current.Signals.Contains("Focus") ? "Focus" : current.Signals.Contains("OutOfOffice") ? "Out of office" : "Busy") + " until " + Clock(u)
            : "Free now";
        return new SourceState(Kind, SourceHealth.Ok, status);
    }

    /// <summary>Health for one link, which is what the management window shows per row.</summary>
    private CalendarLinkInfo Info(StoredLink link, LinkState? state)
    {
        var host = Uri.TryCreate(link.Url, UriKind.Absolute, out var u) ? u.Host + "/…" : "…";
        // A link with no state yet, or one that has neither succeeded nor failed, is still
        // warming.
        if (state is null || (state.LastOk is null && state.FailingSince is null))
            return new CalendarLinkInfo(link.Id, link.Label, host, SourceHealth.Waiting, "Checking…");
        if (state.FailingSince is { } since)
            return new CalendarLinkInfo(link.Id, link.Label, host, SourceHealth.Error,
                state.NotCalendar ? "Not a calendar link" : "Can't reach since " + Clock(since));
        return new CalendarLinkInfo(link.Id, link.Label, host, SourceHealth.Ok,
            "Connected, last checked " + Clock(state.LastOk.Value));
    }

    private void Publish(SourceState state)
    {
        // StateChanged fires only when the described state differs from the current one.
        if (state == State) return;
        State = state;
        StateChanged?.Invoke(state);
    }

    /// <summary>
    /// Entries in protected storage, written as <c>[{id,url,label}]</c>.  A bare URL stored by
    /// an older install reads as a single link.
    /// </summary>
    private List<StoredLink> LoadLinks()
    {
        var raw = _secrets.ReadText(SecretKind.CalendarLinkUrl);
        if (string.IsNullOrWhiteSpace(raw)) return [];

        // Any text not starting with '[' after leading whitespace is read as one bare URL under
        // the fixed id "link1". The next SaveLinks rewrites it in the JSON form.
        if (!raw.TrimStart().StartsWith('['))
        {
            // An address stored before several links were allowed.
            return Uri.TryCreate(raw.Trim(), UriKind.Absolute, out var bare)
                ? [new StoredLink("link1", bare.AbsoluteUri, LabelFor(bare, null))]
                : [];
        }
        try
        {
            // Entries with an empty url are dropped. Unreadable JSON yields no links instead of an
            // exception.
            return JsonSerializer.Deserialize<List<StoredLink>>(raw, Json)?.Where(l => !string.IsNullOrEmpty(l.Url)).ToList() ?? [];
        }
        catch (JsonException) { return []; }
    }

    private void SaveLinks(IReadOnlyList<StoredLink> links)
    {
        if (links.Count == 0) _secrets.Delete(SecretKind.CalendarLinkUrl);
        else _secrets.WriteText(SecretKind.CalendarLinkUrl, JsonSerializer.Serialize(links, Json));
    }

    /// <summary>
    /// A name the person can tell calendars apart by.  Google's own names are their email
    /// addresses, which answer nothing when three are configured, so say where each one
    /// comes from instead.
    /// </summary>
    public static string LabelFor(Uri uri, string? calendarName)
    {
        // A provider name is used only if it is non-blank, contains no '@' and is at most 40
        // characters before trimming.
        if (!string.IsNullOrWhiteSpace(calendarName) && !calendarName.Contains('@') && calendarName.Length <= 40)
            return calendarName.Trim();
        var host = uri.Host.ToLowerInvariant();
        if (host.Contains("google.")) return "Google Calendar";
        // Hosts are matched by substring after lowercasing.
        if (host.Contains("outlook.") || host.Contains("office365.") || host.Contains("live.com")) return "Outlook calendar";
        if (host.Contains("icloud.com")) return "iCloud calendar";
        return uri.Host;
    }

    private static string Unique(string label, IReadOnlyList<StoredLink> existing)
    {
        if (existing.All(l => l.Label != label)) return label;
        // With "Google Calendar" and "Google Calendar 2" stored, this returns "Google Calendar 3".
        for (var i = 2; ; i++) if (existing.All(l => l.Label != $"{label} {i}")) return $"{label} {i}";
    }

    /// <summary>
    /// "t" is the short time pattern of the current culture, shown in local time.
    /// </summary>
    private static string Clock(DateTimeOffset at) => at.ToLocalTime().ToString("t", CultureInfo.CurrentCulture);

    /// <summary>
    /// Cap the body even when the server lies about Content-Length, and never hang a request
    /// behind a stalled connection: a calendar link behind a hung proxy would otherwise keep
    /// the entire merged feed frozen and warming forever.
    /// </summary>
    private async Task<string> ReadLimitedAsync(HttpResponseMessage response, CancellationToken ct)
    {
        using var read = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers the whole body read, not each chunk. It starts once the headers are
        // in, so a slow trickle still ends after _readTimeout (30 s by default).
        read.CancelAfter(_readTimeout);
        try { return await ReadLimitedCoreAsync(response, read.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // A stalled link times out; the caller catches InvalidDataException and keeps cached events.
            throw new InvalidDataException("Calendar read timed out.");
        }
    }

    private static async Task<string> ReadLimitedCoreAsync(HttpResponseMessage response, CancellationToken ct)
    {
        // A missing Content-Length counts as zero and falls through to the counted loop below. A
        // declared length over 5,242,880 bytes (5L << 20) is refused before any body is read.
        if ((response.Content.Headers.ContentLength ?? 0) > MaxBytes) throw new InvalidDataException("Calendar too large.");

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var buffer = new System.IO.MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk, ct)) > 0)
        {
            buffer.Write(chunk, 0, read);
            // The check runs after each write, so the buffer can pass MaxBytes by up to one
            // 81,920-byte chunk before the throw.
            if (buffer.Length > MaxBytes) throw new InvalidDataException("Calendar too large.");
        }
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private sealed record StoredLink(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("url")] string Url,
        [property: JsonPropertyName("label")] string Label);
}
