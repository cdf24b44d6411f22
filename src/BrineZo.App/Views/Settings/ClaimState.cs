namespace BrineZo.App.Views.Settings;

/// <summary>Where a found meter's claim stands: not started, waiting for a tap, or failed.</summary>
public enum ClaimState
{
    Idle,
    Waiting,
    Failed,
}
