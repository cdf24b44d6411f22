namespace BrineZo.Sources.Online.Google;

/// <summary>What went wrong with Google, in the cases the person or the poll schedule acts on.</summary>
public enum GoogleProblem
{
    None,
    NeedsSignInAgain,
    NotGranted,
    RateLimited,
    Error,
}
