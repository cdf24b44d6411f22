using BrineZo.App.Services;
using BrineZo.Sources.Windows;

namespace BrineZo.App.Views.Wizard;

/// <summary>A nearby network the Connect step suggests. A value, so a fresh read replaces an entry
/// only when something about it changed.</summary>
/// <param name="Usable">It offers 2.4 GHz, which the meter needs.</param>
public sealed record NetworkChoice(string Ssid, bool Usable, int SignalQuality, bool Secured)
{
    public static NetworkChoice From(NearbyNetwork network) =>
        new(network.Ssid, network.Has24GHz, network.SignalQuality, network.Secured);

    /// <summary>"Home · strong signal", with "open" and "5 GHz only" when they apply.</summary>
    public string Text => $"{Ssid} · {Words.SignalWord(SignalQuality)} signal"
        + (Secured ? "" : " · open") + (Usable ? "" : " · 5 GHz only");

    public override string ToString() => Text;
}
