using System;

namespace BrineZo.Sources.Online.Slack;

/// <summary>
/// A failure against Slack's API, classified so that callers can tell apart the cases that call for
/// different handling.
/// </summary>
public sealed class SlackException : Exception
{
    /// <summary>
    /// The code doubles as the exception message, so it shows in logs without extra formatting.
    /// </summary>
    public SlackException(SlackProblem problem, string code, TimeSpan? retryAfter = null) : base(code)
    {
        Problem = problem;
        Code = code;
        RetryAfter = retryAfter;
    }

    public SlackProblem Problem { get; }

    /// <summary>The error code, also used as the message.</summary>
    public string Code { get; }

    /// <summary>
    /// Null when no wait was given alongside the failure.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
}
