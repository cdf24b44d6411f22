namespace BrineZo.Sources.Online.Microsoft;

/// <summary>The app registration MSAL signs in with. An empty ClientId leaves sign-in unavailable.</summary>
public sealed record MicrosoftOptions(string ClientId, string Authority, string RedirectUri);
