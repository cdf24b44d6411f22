namespace BrineZo.Sources.Online.Microsoft;

/// <summary>The signed-in account; Name is what the settings row shows after "Signed in as".</summary>
public sealed record MsAccount(string Username, string Name);
