namespace BrineZo.Sources.Online.Google;

/// <summary>
/// ClientSecret may stay null; only ClientId must be given.
/// </summary>
public sealed record GoogleOptions(string ClientId, string? ClientSecret = null);
