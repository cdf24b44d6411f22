using BrineZo.Sources.Online.Google;

namespace BrineZo.App.Services;

/// <summary>
/// The program's client ids and the service addresses its sources use. Each may be set by an
/// environment setting named BM_ and what it sets; without one the real address is used, and a
/// client id left empty leaves its source saying it isn't available.
/// </summary>
public static class AppConfig
{
    /// <summary>The Microsoft Entra app id; blank leaves Microsoft 365 sign-in unavailable.</summary>
    public static string? MicrosoftClientId => Environment.GetEnvironmentVariable("BM_MICROSOFT_CLIENT_ID");

    /// <summary>Microsoft's sign-in authority MSAL signs in at (https); null keeps Microsoft's own.</summary>
    public static Uri? MicrosoftAuthority => Address("BM_MICROSOFT_AUTHORITY");

    /// <summary>The Slack app's client id; empty leaves the Slack source unavailable.</summary>
    public static string SlackClientId => Environment.GetEnvironmentVariable("BM_SLACK_CLIENT_ID") ?? "";

    /// <summary>Slack's Web API and sign-in page; null keeps Slack's own.</summary>
    public static Uri? SlackApi => Address("BM_SLACK_API");
    public static Uri? SlackAuthorize => Address("BM_SLACK_AUTHORIZE");

    /// <summary>Microsoft Graph; null keeps Graph's own address.</summary>
    public static Uri? Graph => Address("BM_GRAPH");

    /// <summary>Google's Calendar API; null keeps Google's own address.</summary>
    public static Uri? GoogleCalendarApi => Address("BM_GOOGLE_CALENDAR_API");

    /// <summary>The Google client, with its sign-in and token addresses (null keeps Google's own);
    /// null (no client id) leaves the Google source out.</summary>
    public static GoogleOptions? Google =>
        Environment.GetEnvironmentVariable("BM_GOOGLE_CLIENT_ID") is { Length: > 0 } id
            ? new GoogleOptions(id, Environment.GetEnvironmentVariable("BM_GOOGLE_CLIENT_SECRET"),
                Address("BM_GOOGLE_AUTH"), Address("BM_GOOGLE_TOKEN"))
            : null;

    /// <summary>An absolute address from the named setting, or null when it is unset or not one.</summary>
    internal static Uri? Address(string variable) =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(variable), UriKind.Absolute, out var uri) ? uri : null;
}
