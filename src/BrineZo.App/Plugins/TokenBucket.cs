namespace BrineZo.App.Plugins;

// Per-plugin request budget: tokens refill at a fixed rate up to capacity, and each request
// takes one.
public sealed class TokenBucket(double capacity, double perSecond, TimeProvider time)
{
    /// <summary>
    /// Starts full, so a new bucket allows a burst of capacity requests at once.
    /// </summary>
    private double _tokens = capacity;
    private long _last = time.GetTimestamp();
    private readonly object _lock = new();

    public bool TryTake()
    {
        lock (_lock)
        {
            long now = time.GetTimestamp();
            // Refill is elapsed seconds times rate, capped at capacity: with capacity 5 and 2 per
            // second, 1.5 s idle from 0 gives 3 tokens.
            TimeSpan dt = time.GetElapsedTime(_last, now);
            if (dt > TimeSpan.Zero)
            {
                _tokens = Math.Min(capacity, _tokens + (dt.TotalSeconds * perSecond));
                _last = now;
            }
            if (_tokens < 1)
            {
                return false;
            }
            _tokens--;
            return true;
        }
    }
}
