/*
 * Wraps the MSAL public client to sign a user in to Microsoft, keep the token cache in the secret
 * store, and return access tokens for the presence or calendar scopes. The constructor builds the
 * client only when a client id is set. Without it, every instance method except Configured returns
 * early with a null account, a NotSignedIn or Error token, or nothing. Interactive sign-in and
 * calendar consent share one helper. Silent requests reuse the first cached account. Both paths
 * turn MSAL exceptions into an MsProblem through Classify.
 */
using BrineZo.Core;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Identity.Client;

namespace BrineZo.Sources.Online.Microsoft;

/// <summary>What we ask Microsoft for.</summary>
public static class MsScopes
{
    /// <summary>
    /// Read our own presence. Enough for the free status.
    /// </summary>
    public static readonly IReadOnlyList<string> Presence = ["User.Read", "Presence.Read"];

    /// <summary>
    /// Calendar access, asked for separately from the presence scopes.
    /// </summary>
    public static readonly IReadOnlyList<string> Calendar = ["Calendars.ReadBasic"];
}

/// <summary>Microsoft sign-in through MSAL.</summary>
public sealed class MsalMicrosoftAuth : IMicrosoftAuth
{
    /// <summary>
    /// Null when no client id was given; each instance method checks it first.
    /// </summary>
    private readonly IPublicClientApplication? _app;
    private readonly ILogger _log;

    public MsalMicrosoftAuth(MicrosoftOptions options, ISecretStore secrets, ILogger<MsalMicrosoftAuth>? log = null)
    {
        _log = log ?? NullLogger<MsalMicrosoftAuth>.Instance;
        // A whitespace-only client id counts as missing, so Configured stays false.
        if (string.IsNullOrWhiteSpace(options.ClientId))
        {
            return;
        }

        // The true argument asks MSAL to validate the authority.
        _app = PublicClientApplicationBuilder
            .Create(options.ClientId)
            .WithAuthority(options.Authority, true)
            .WithRedirectUri(options.RedirectUri)
            .WithClientName("BrineZo")
            .Build();

        // Before each cache access, the stored blob is loaded into MSAL's cache, so tokens saved
        // in an earlier run are found.
        _app.UserTokenCache.SetBeforeAccess(args =>
            args.TokenCache.DeserializeMsalV3(secrets.Read(SecretKind.MicrosoftTokenCache)));
        _app.UserTokenCache.SetAfterAccess(args =>
        {
            // Writes back only when MSAL reports a change, not on every read.
            if (args.HasStateChanged)
            {
                secrets.Write(SecretKind.MicrosoftTokenCache, args.TokenCache.SerializeMsalV3());
            }
        });
    }

    public bool Configured => _app is not null;

    public async Task<MsAccount?> GetAccountAsync()
    {
        if (_app is null)
        {
            return null;
        }

        // Only the first cached account is used, and its username fills both MsAccount fields.
        var a = (await _app.GetAccountsAsync()).FirstOrDefault();
        return a is null ? null : new MsAccount(a.Username, a.Username);
    }

    public Task<MsToken> SignInAsync(CancellationToken ct) => InteractiveAsync(MsScopes.Presence, ct);

    public Task<MsToken> AddCalendarConsentAsync(CancellationToken ct) => InteractiveAsync(MsScopes.Calendar, ct);

    public async Task<MsToken> GetTokenSilentAsync(IReadOnlyList<string> scopes, CancellationToken ct)
    {
        if (_app is null)
        {
            return new MsToken(null, MsProblem.NotSignedIn, null);
        }

        // With no cached account nothing interactive is tried here; the caller gets NotSignedIn
        // and must use SignInAsync.
        var account = (await _app.GetAccountsAsync()).FirstOrDefault();
        if (account is null)
        {
            return new MsToken(null, MsProblem.NotSignedIn, null);
        }

        try
        {
            var r = await _app.AcquireTokenSilent(scopes, account).ExecuteAsync(ct);
            return new MsToken(r.AccessToken, MsProblem.None, null);
        }
        catch (MsalException ex)
        {
            // With silent set, consent and missing-token codes map to NotGranted or NotSignedIn,
            // and unknown failures map to NeedsSignInAgain instead of Error.
            var problem = Classify(ex.ErrorCode, ex.Message, silent: true);
            _log.LogInformation("Microsoft token not available silently: {Problem} ({Code})", problem, ex.ErrorCode);
            return new MsToken(null, problem, ex.ErrorCode);
        }
    }

    public async Task SignOutAsync()
    {
        if (_app is null)
        {
            return;
        }

        // Removes every cached account, not just the first one the other methods use.
        foreach (var a in await _app.GetAccountsAsync())
        {
            await _app.RemoveAsync(a);
        }
    }

    private async Task<MsToken> InteractiveAsync(IReadOnlyList<string> scopes, CancellationToken ct)
    {
        if (_app is null)
        {
            return new MsToken(null, MsProblem.Error, "not configured");
        }

        try
        {
            // If an account exists, NoPrompt together with WithAccount keeps the same user, so
            // calendar consent is added to that user. With no account, the user is asked to pick
            // one.
            var existing = (await _app.GetAccountsAsync()).FirstOrDefault();
            var builder = _app.AcquireTokenInteractive(scopes)
                // The system browser, no embedded webview.
                .WithUseEmbeddedWebView(false)
                .WithPrompt(existing is null ? Prompt.SelectAccount : Prompt.NoPrompt);
            if (existing is not null)
            {
                builder = builder.WithAccount(existing);
            }

            var r = await builder.ExecuteAsync(ct);
            _log.LogInformation("Microsoft sign-in granted {Scopes}", string.Join(' ', scopes));
            return new MsToken(r.AccessToken, MsProblem.None, null);
        }
        catch (MsalException ex)
        {
            var problem = Classify(ex.ErrorCode, ex.Message, silent: false);
            _log.LogInformation("Microsoft sign-in for {Scopes} failed: {Problem} ({Code})",
                string.Join(' ', scopes), problem, ex.ErrorCode);
            return new MsToken(null, problem, ex.ErrorCode);
        }
        catch (OperationCanceledException)
        {
            return new MsToken(null, MsProblem.Cancelled, null);
        }
    }

    /// <summary>
    /// Map a raw Entra error onto what we can tell the user.
    /// Never surface the message itself; the code is enough to recognise the situation.
    /// </summary>
    public static MsProblem Classify(string? code, string? message, bool silent)
    {
        // Joining code and message lets one case-insensitive substring search cover both; a null
        // part adds nothing. The first matching group wins, so text containing both "admin
        // consent" and "blocked" yields NeedsAdminApproval. For example, code "access_denied" with
        // a null message gives "access_denied ", which matches no earlier group and returns
        // Cancelled.
        var text = (code + " " + message);
        if (Has(text, "AADSTS90094") || Has(text, "AADSTS90095")
            || Has(text, "admin approval") || Has(text, "admin consent"))
        {
            return MsProblem.NeedsAdminApproval;
        }

        if (Has(text, "AADSTS50020") || Has(text, "AADSTS500200") || Has(text, "AADSTS9002331")
            || Has(text, "personal Microsoft account"))
        {
            return MsProblem.PersonalAccount;
        }

        if (Has(text, "AADSTS53003") || Has(text, "AADSTS700016") || Has(text, "AADSTS50105")
            || Has(text, "blocked"))
        {
            return MsProblem.Blocked;
        }

        // Unlike Has, these code checks are exact and case-sensitive.
        if (Has(text, "AADSTS65004") || code == "authentication_canceled" || code == "access_denied")
        {
            return MsProblem.Cancelled;
        }

        if (silent && Has(text, "AADSTS65001"))
        {
            return MsProblem.NotGranted;
        }

        if (silent && (code == "user_null" || code == "no_tokens_found" || code == "no_account_for_login_hint"))
        {
            return MsProblem.NotSignedIn;
        }

        // Anything unrecognised asks for a fresh sign-in on silent calls and is a plain Error on
        // interactive ones.
        return silent ? MsProblem.NeedsSignInAgain : MsProblem.Error;
    }

    /// <summary>
    /// Ordinal ignore-case matching, independent of the current culture.
    /// </summary>
    private static bool Has(string text, string part) =>
        text.Contains(part, StringComparison.OrdinalIgnoreCase);
}
