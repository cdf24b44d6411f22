/*
 * Four results of a claim attempt; Claimed is the zero default.
 */
namespace BrineZo.Meters;

public enum ClaimOutcome
{
    Claimed = 0,
    TimedOut = 1,
    Cancelled = 2,
    Unreachable = 3,
}
