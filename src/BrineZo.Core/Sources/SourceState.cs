/*
 * Reports a source's kind and health, and flags the sign-in, blocked and error states as needing
 * attention.
 */
namespace BrineZo.Core.Sources;

public sealed record SourceState(SourceKind Kind, SourceHealth Health, string Detail,
    string? Problem = null)
{
    public bool NeedsAttention => Health is SourceHealth.NeedsSignIn or SourceHealth.Blocked or SourceHealth.Error;
}
