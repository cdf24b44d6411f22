namespace BrineZo.Sources.Online.Microsoft;

/// <summary>
/// An access token, or the problem that kept it back with Entra's error code (for logs, never shown).
/// </summary>
public sealed record MsToken(string? AccessToken, MsProblem Problem, string? Code);
