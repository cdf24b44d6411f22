namespace BrineZo.App.Services;

/// <summary>Keeps two copies from running, and lets a second launch hand control to the one already there—which simply means it appears, since every important thing runs in the tray.</summary>
public sealed class SingleInstance : IDisposable
{
    // Local\ rather than Global\: a copy running in another Terminal Services session must not be able to open the show event and bring this one's window up.
    private const string MutexName = @"Local\BrineZo.App";
    /// <summary>
    /// Auto-reset events: each Set wakes the listener once, and repeated signals before it wakes
    /// merge into one.
    /// </summary>
    private const string ShowEventName = @"Local\BrineZo.App.Show";
    private const string QuitEventName = @"Local\BrineZo.App.Quit";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly EventWaitHandle _quit;
    private readonly CancellationTokenSource _stop = new();

    private SingleInstance(Mutex mutex)
    {
        _mutex = mutex;
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        _quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitEventName);
    }

    /// <summary>Null when another instance already holds it.</summary>
    public static SingleInstance? TryAcquire()
    {
        // initiallyOwned is true, so the creating thread holds the mutex until Dispose. owned is
        // false when another process created the name first.
        var mutex = new Mutex(true, MutexName, out var owned);
        if (owned) return new SingleInstance(mutex);
        mutex.Dispose();   // never owned here: ReleaseMutex throws on what this thread does not own
        return null;       // another instance is already running
    }

    /// <summary>Open the window of the instance that is already running, if there is one.</summary>
    public static void SignalFirst() => Signal(ShowEventName);

    /// <summary>Ask the running instance—which may have been started first and be invisible—to quit, so an installer can replace it.</summary>
    public static void SignalQuit() => Signal(QuitEventName);

    private static void Signal(string name)
    {
        // When no instance is running the event does not exist, and the signal is simply dropped.
        if (EventWaitHandle.TryOpenExisting(name, out var evt)) { using (evt) evt.Set(); }
    }

    public void Listen(Action onShow, Action onQuit)
    {
        // The handlers run on this background thread, not the UI thread. Callers must marshal any
        // UI work themselves.
        new Thread(() =>
        {
            var handles = new WaitHandle[] { _show, _quit, _stop.Token.WaitHandle };
            while (true)
            {
                // WaitAny returns the lowest signalled index. A pending show is handled before
                // quit or stop.
                var i = WaitHandle.WaitAny(handles);
                if (i == 0) onShow();
                else if (i == 1) onQuit();
                else break;
            }
        }) { IsBackground = true, Name = "Single instance" }.Start();
    }

    public void Dispose()
    {
        // Cancelling first ends the listener loop before its handles are disposed beneath it.
        _stop.Cancel();
        _show.Dispose();
        _quit.Dispose();
        // ReleaseMutex throws unless called from the thread that acquired it, so Dispose is
        // expected to run on that same thread.
        try { _mutex.ReleaseMutex(); } catch (ApplicationException) { /* not ours */ }
        _mutex.Dispose();
        _stop.Dispose();
    }
}
