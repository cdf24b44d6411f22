namespace BrineZo.Sources.Online.Teams;

/// <summary>
/// Structured view of the incoming JSON messages we care about.
/// </summary>
public sealed record TeamsMessage(TeamsMeetingState? Meeting, string? NewToken, string? Error, int? RequestId, string? Response);
