namespace BrineZo.App.Services;

/// <summary>The settings window's pages, in the order they are listed. The names double as guide ids.</summary>
public enum SettingsPage
{
    Meters,
    Sources,
    Levels,
    Hold,
    Look,
    About,
}
