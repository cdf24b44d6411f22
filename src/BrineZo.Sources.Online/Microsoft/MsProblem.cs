namespace BrineZo.Sources.Online.Microsoft;

/// <summary>What stands between the person and their Microsoft data, by what they can do about it.</summary>
public enum MsProblem
{
    None,
    NotSignedIn,
    NeedsSignInAgain,
    /// <summary>A scope was never consented to (AADSTS65001).</summary>
    NotGranted,
    NeedsAdminApproval,
    /// <summary>A personal Microsoft account, which has no Teams presence or work calendar.</summary>
    PersonalAccount,
    /// <summary>The organization blocks the app (conditional access, app not provisioned, not assigned).</summary>
    Blocked,
    Cancelled,
    Error,
}
