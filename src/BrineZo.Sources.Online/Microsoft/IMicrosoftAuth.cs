namespace BrineZo.Sources.Online.Microsoft;

/// <summary>
/// Sign-in to a work or school account, as <see cref="Microsoft365Source"/> uses it. Every call
/// reports its outcome as a problem instead of throwing.
/// </summary>
public interface IMicrosoftAuth
{
    /// <summary>False without a client id: nobody can sign in.</summary>
    bool Configured { get; }

    Task<MsAccount?> GetAccountAsync();

    /// <summary>Interactive sign-in for the presence scopes.</summary>
    Task<MsToken> SignInAsync(CancellationToken ct);

    /// <summary>Interactive consent to the calendar scope, asked for separately.</summary>
    Task<MsToken> AddCalendarConsentAsync(CancellationToken ct);

    Task<MsToken> GetTokenSilentAsync(IReadOnlyList<string> scopes, CancellationToken ct);

    Task SignOutAsync();
}
