namespace BrineZo.App.Services;

using BrineZo.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// What the About tab shows. <c>NotInstalled</c> means no feed exists at
/// all (portable build or a plain dotnet run with no config), which is
/// not the same as nobody checking yet.
/// </summary>
public enum UpdateStatus { NotInstalled, UpToDate, Checking, Ready, Offline, Refused }

/// <param name="Status">Not just a string: the same state drives the About row, the tray menu header, and which button is live.</param>
/// <param name="Version">Set for Ready and Refused, so the text can say which version.</param>
public sealed record UpdateState(UpdateStatus Status, string? Version = null)
{
    public string Text => Status switch
    {
        UpdateStatus.NotInstalled => "Not installed (updates need the installer)",
        UpdateStatus.Checking => "Checking…",
        UpdateStatus.Ready => $"Update {Version} ready, installs when you quit",
        UpdateStatus.Offline => "Couldn't check (offline)",
        UpdateStatus.Refused => $"Update {Version} skipped: it isn't signed by BrineZo",
        _ => "Up to date",
    };

    /// <summary>"Restart now" when an update is ready, "Try again" when offline, otherwise "Check now".</summary>
    public string ActionText => Status switch
    {
        UpdateStatus.Ready => "Restart now",
        UpdateStatus.Offline => "Try again",
        _ => "Check now",
    };

    /// <summary>
    /// Checking, Ready and NotInstalled all leave the check button off.
    /// </summary>
    public bool CanCheck => Status is
        UpdateStatus.UpToDate or UpdateStatus.Offline or UpdateStatus.Refused;

    /// <summary>Nothing else is worth a restart: not a check in flight, and not offline/refused either.</summary>
    public bool CanRestart => Status == UpdateStatus.Ready;
}

/// <summary>
/// Downloads updates in the background; never restarts on its own.
/// </summary>
public sealed class Updater
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private IUpdateFeed _feed;
    private Func<UpdateChannel> _channel;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private DateTimeOffset? _lastCheck;
    private int _busy;

    public Updater(IUpdateFeed feed, Func<UpdateChannel> channel, TimeProvider? time = null, ILogger<Updater>? log = null)
    {
        _feed = feed;
        _channel = channel;
        _time = time ?? TimeProvider.System;
        _log = (ILogger?)log ?? NullLogger.Instance;
        // Starts as UpToDate or NotInstalled only; nothing is checked until a call.
        State = new(feed.IsInstalled ? UpdateStatus.UpToDate : UpdateStatus.NotInstalled);
    }

    public UpdateState State { get; private set; }

    public event Action<UpdateState>? Changed;

    public async Task CheckAsync(CancellationToken ct = default)
    {
        if (!_feed.IsInstalled) { Set(new(UpdateStatus.NotInstalled)); return; }
        // The flag makes overlapping calls return at once instead of waiting, so only one check
        // runs at a time. A Ready state is never checked again, so the downloaded update stays the
        // one that installs.
        if (State.Status == UpdateStatus.Ready || Interlocked.Exchange(ref _busy, 1) == 1) return;

        try
        {
            // Stamped before the check, so a failed or refused check also holds off TickAsync for
            // a full Interval. A direct CheckAsync call ignores the stamp.
            _lastCheck = _time.GetUtcNow();
            Set(new(UpdateStatus.Checking));
            // Any channel other than Beta falls back to stable.
            var channel = _channel() == UpdateChannel.Beta ? "beta" : "stable";
            var version = await _feed.CheckAndDownloadAsync(channel, ct);
            if (version is not null) _log.LogInformation("Update {Version} downloaded ({Channel}); installs on quit", version, channel);
            Set(version is null ? new(UpdateStatus.UpToDate) : new(UpdateStatus.Ready, version));
        }
        catch (UpdateRefusedException e)
        {
            // Deleted already; nothing downloaded, so nothing can install.
            _log.LogWarning("Update {Version} refused and deleted: {Reason}", e.Version, e.Reason);
            Set(new(UpdateStatus.Refused, e.Version));
        }
        catch (Exception e) when (e is OperationCanceledException ? !ct.IsCancellationRequested : true)
        {
            // Offline is normal, so it is logged as information only, not as a warning.
            _log.LogInformation("Update check failed: {Reason}", e.Message);
            Set(new(UpdateStatus.Offline));
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Throttled: does nothing while an update is ready or unless the last check is older than <see cref="Interval"/>. Safe to call every time the queue clears.</summary>
    public Task TickAsync(CancellationToken ct = default)
    {
        // With no check yet, the first tick always checks. After a check at 09:00, ticks are
        // skipped until 15:00.
        if (State.Status == UpdateStatus.Ready ||
            (_lastCheck is { } last && _time.GetUtcNow() - last < Interval))
        {
            return Task.CompletedTask;
        }
        return CheckAsync(ct);
    }

    /// <summary>Applies a pending update when the app exits for any reason.</summary>
    public void OnQuit()
    {
        if (State.CanRestart) _feed.ApplyOnExit();
    }

    /// <summary>The only path that restarts the app outside a quit.</summary>
    public void RestartNow()
    {
        if (State.CanRestart) _feed.ApplyAndRestart();
    }

    private void Set(UpdateState state)
    {
        State = state;
        // Handlers run synchronously inside Set, after State already holds the new value.
        Changed?.Invoke(state);
    }
}
