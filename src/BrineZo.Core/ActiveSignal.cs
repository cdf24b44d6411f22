using BrineZo.Core;

namespace BrineZo.Core;

/// <summary>One signal as reported to observers: its name plus the current cooldown level
/// (<c>null</c> = no cooldown).</summary>
public sealed record ActiveSignal(string Name, Status? Level);
