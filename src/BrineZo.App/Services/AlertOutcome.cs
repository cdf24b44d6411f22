namespace BrineZo.App.Services;

/// <summary>What became of a plugin's alert: shown, or why the meter left it out.</summary>
public enum AlertOutcome
{
    Shown,
    Busy,
    Paused,
    Flash,
    Off,
}
