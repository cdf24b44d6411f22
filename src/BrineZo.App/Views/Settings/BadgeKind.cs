namespace BrineZo.App.Views.Settings;

/// <summary>How a row's badge reads: fine, busy, a problem, or neither. Approve has no style of its
/// own, so it reads as neutral.</summary>
public enum BadgeKind
{
    Neutral,
    Ok,
    Active,
    Problem,
    Approve,
}
