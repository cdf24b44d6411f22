namespace BrineZo.Sources.Online.Google;

/// <summary>
/// ClientSecret may stay null; only ClientId must be given.
/// AuthBase (authorize) and TokenBase (token, revoke) default to Google's own hosts.
/// </summary>
public sealed record GoogleOptions(string ClientId, string? ClientSecret = null, Uri? AuthBase = null, Uri? TokenBase = null);
