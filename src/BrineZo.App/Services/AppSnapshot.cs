using BrineZo.App.Plugins;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Sources;
using BrineZo.Meters;

namespace BrineZo.App.Services;

/// <summary>
/// Everything the tray, the windows and the plugins show at one moment: what the engine decided
/// and why, the meters, the sources' states and the settings behind them. Built by the
/// controller after every change; never changed afterwards.
/// </summary>
/// <param name="At">When it was taken, UTC.</param>
/// <param name="Sources">One state per source kind that has said how it is.</param>
/// <param name="ShownLook">The look the meters are showing.</param>
public sealed record AppSnapshot(
    DateTimeOffset At,
    Explanation Why,
    AppSettings Settings,
    IReadOnlyList<MeterView> Meters,
    IReadOnlyList<SourceState> Sources,
    LevelLabels Labels,
    LookSection ShownLook,
    NightState Night,
    bool HasMeter,
    PluginApiState? PluginApi = null)
{
    /// <summary>The plugin API's state, Off before it has reported one.</summary>
    public PluginApiState PluginApiOrOff => PluginApi ?? PluginApiState.Off;
}
