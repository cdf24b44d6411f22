using System.Net;

namespace BrineZo.Sources.Online.Microsoft;

/// <summary>A Graph failure carrying what the caller can act on: the status, and the server's back-off.</summary>
public sealed class GraphException(HttpStatusCode status, string message, TimeSpan? retryAfter = null) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    /// <summary>
    /// Null unless the thrower supplied a back-off period.
    /// </summary>
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
