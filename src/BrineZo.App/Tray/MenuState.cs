using BrineZo.App.Services;
using BrineZo.Core;

namespace BrineZo.App.Tray;

/// <summary>What the tray menu says and allows for one snapshot.</summary>
/// <param name="Header">The status line at the top.</param>
/// <param name="External">The external-connections line; null while they are off.</param>
/// <param name="LevelsEnabled">Levels can be picked while a meter is there to show them.</param>
/// <param name="Checked">The level held by hand, ticked in the list.</param>
/// <param name="ResumeEnabled">A hold or a pause is there to end.</param>
/// <param name="PauseChecked">Syncing is paused.</param>
public sealed record MenuState(string Header, string? External, bool LevelsEnabled, Status? Checked,
    bool ResumeEnabled, bool PauseChecked)
{
    public static MenuState From(AppSnapshot s)
    {
        var paused = s.Why.Mode == EngineMode.Paused;
        return new MenuState(
            Words.MenuHeader(s.Why, s.HasMeter, s.Labels),
            Words.ExternalLine(s.Settings.Plugins.Enabled, s.PluginApiOrOff),
            s.HasMeter,
            s.Why.ManualLevel,
            paused || s.Why.ManualLevel is not null,
            paused);
    }
}
