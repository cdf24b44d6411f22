namespace BrineZo.Sources.Online.Slack;

/// <summary>What went wrong with Slack, in the cases that call for different handling.</summary>
public enum SlackProblem
{
    None,
    Cancelled,
    NeedsSignInAgain,
    NeedsAdminApproval,
    RateLimited,
    Error,
}
