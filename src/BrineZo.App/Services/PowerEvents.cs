using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace BrineZo.App.Services;

/// <summary>The power and session events the meters have to know about: on sleep the meters are suspended, on wake they resume, and on sign-out or shutdown they are turned off before the session ends.</summary>
public sealed class PowerEvents : IDisposable
{
    private readonly AppController _controller;
    private readonly ILogger<PowerEvents> _log;

    public PowerEvents(AppController controller, ILogger<PowerEvents> log)
    {
        _controller = controller;
        _log = log;
        // SystemEvents holds these handlers in a static list, so Dispose must unsubscribe them or
        // this object stays reachable.
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        SystemEvents.SessionEnding += OnSessionEnding;
    }

    /// <summary>Raised once the meters have been turned off for a sign-out or shutdown.</summary>
    public event Action? SessionEnded;

    public void Dispose()
    {
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        SystemEvents.SessionEnding -= OnSessionEnding;
    }

    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        switch (e.Mode)
        {
            // Resume is fire-and-forget. Nothing is waiting for it, and blocking here would delay
            // the event thread.
            case PowerModes.Resume: _ = _controller.ResumeFromSleepAsync(); break;
            case PowerModes.Suspend:
                // Suspend is blocked on, so the meters get a chance to change before the machine
                // sleeps. The 2.5 s cap keeps sleep from being held up.
                Wait(() => _controller.SuspendAsync(), TimeSpan.FromSeconds(2.5));
                break;
        }
    }

    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        var reason = e.Reason == SessionEndReasons.Logoff ? "sign-out" : "shutdown";
        // Sign-out ends the process just as shutdown does, so the meters are turned off either way.
        Wait(() => _controller.ShutdownAsync(reason, TimeSpan.FromSeconds(2)), TimeSpan.FromSeconds(2.5));
        // Raised even if turning the meters off timed out or failed. Wait only logs those cases.
        SessionEnded?.Invoke();
    }

    /// <summary>Blocks for the work but no longer than the deadline Windows gives this handler: past it the session is killed out from under it, and the outcome is unknown anyway.</summary>
    private void Wait(Func<Task> work, TimeSpan limit)
    {
        // Task.Run keeps the async work off the SystemEvents thread, so blocking here cannot
        // deadlock on that thread. On timeout the task is left running, not cancelled.
        try { if (!Task.Run(work).Wait(limit)) _log.LogWarning("Turning the meters off took longer than {Limit}", limit); }
        catch (AggregateException e) { _log.LogWarning(e.InnerException, "Turning the meters off failed"); }
    }
}
