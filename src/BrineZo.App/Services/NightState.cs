using BrineZo.Core;
using BrineZo.Core.Settings;

namespace BrineZo.App.Services;

/// <summary>The night schedule as the snapshot tells it: whether it is on, what it does and when it ends.</summary>
public sealed record NightState(bool Active, NightAction Action, DateTimeOffset? Until, NightEffect Effect);
