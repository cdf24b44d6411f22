namespace BrineZo.Sources.Online.Teams;

/// <summary>
/// What the user is doing, as Teams reports it.
///
/// <see cref="Sharing"/> is enough on its own (sharing always implies a meeting in Teams),
/// but when the API is on and we are paired, <see cref="InMeeting"/> already covers it.
/// </summary>
public sealed record TeamsMeetingState(
    bool InMeeting,
    bool VideoOn,
    bool Sharing,
    bool Muted,
    bool CanPair);
