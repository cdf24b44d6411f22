namespace BrineZo.Sources.Online.Slack;

public sealed partial class SlackSource
{
    /// <summary>
    /// Ends the poll loop and clears it, so a later start runs a fresh one. The last report stands
    /// until the manager drops the source's signals.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? stop;
        Task? loop;
        lock (_lock) { stop = _stop; loop = _loop; _stop = null; _loop = null; }
        if (stop is null || loop is null) return;
        stop.Cancel();
        // RunAsync ends on its own cancellation, so this await completes normally.
        await loop;
        stop.Dispose();
    }
}
