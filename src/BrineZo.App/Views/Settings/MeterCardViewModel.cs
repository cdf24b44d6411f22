using System;
using System.Threading.Tasks;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using BrineZo.App.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>A meter you've claimed: what it's called, how it's connected, and what you can do about it.</summary>
public sealed partial class MeterCardViewModel : ObservableObject
{
    private readonly MetersPageViewModel _page;

    public MeterCardViewModel(string mac, MetersPageViewModel page) => (Mac, _page) = (mac, page);

    /// <summary>Its hardware address. The card is found by this.</summary>
    public string Mac { get; }

    /// <summary>What you called it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WifiButtonName))] private string label = "";

    /// <summary>How it's connected, in words.</summary>
    [ObservableProperty] private string badge = "";

    /// <summary>Whether the badge reads as fine, as a problem, or as neither.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(BadgeOk)), NotifyPropertyChangedFor(nameof(BadgeProblem))]
    private BadgeKind badgeKind;

    /// <summary>Which kind of meter this is, in words.</summary>
    [ObservableProperty] private string edition = "";

    /// <summary>How it's linked, in words.</summary>
    [ObservableProperty] private string link = "";

    /// <summary>Which level it shows now, or Off.</summary>
    [ObservableProperty] private string showing = "";

    /// <summary>What the firmware behind it reports.</summary>
    [ObservableProperty] private string firmware = "";

    /// <summary>Whether the meter's presets are up to date, in words.</summary>
    [ObservableProperty] private string presets = "";

    /// <summary>The level it shows now.</summary>
    [ObservableProperty] private Status shown;

    /// <summary>How it's drawn at the moment.</summary>
    [ObservableProperty] private LookSection look = new();

    /// <summary>The names the levels go by.</summary>
    [ObservableProperty] private LevelLabels labels = LevelLabels.Default;

    /// <summary>
    /// Only a linked meter counts as connected, so Flash is offered only while it's linked.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanFlash))] private bool connected;

    /// <summary>Plugged in over USB.</summary>
    [ObservableProperty] private bool onUsb;

    /// <summary>
    /// Changing this alters the button text, so the accessible name built from it is refreshed too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WifiButtonText)), NotifyPropertyChangedFor(nameof(WifiButtonName))]
    private bool wifiReady;

    /// <summary>
    /// Flash can't be offered again while a flash is still running.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanFlash)), NotifyPropertyChangedFor(nameof(FlashText))]
    private bool flashing;

    public bool BadgeOk => BadgeKind == BadgeKind.Ok;
    public bool BadgeProblem => BadgeKind == BadgeKind.Problem;
    public bool CanFlash => Connected && !Flashing;

    public string FlashText => Flashing ? "Flashing…" : "Flash to find it";

    public string WifiButtonText => WifiReady ? "Change Wi-Fi" : "Set up Wi-Fi";
    /// <summary>
    /// Carries the label so screen readers can tell apart the buttons on different cards, e.g. "Set
    /// up Wi-Fi for Desk".
    /// </summary>
    public string WifiButtonName => WifiButtonText + " for " + Label;

    public void Update(MeterView meter, LookSection look, LevelLabels? labels = null)
    {
        Label = meter.Label;
        Badge = Words.ConnectionText(meter);
        BadgeKind = meter.Connection switch
        {
            MeterConnection.Connected => BadgeKind.Ok,
            MeterConnection.Offline => BadgeKind.Problem,
            _ => BadgeKind.Neutral,
        };
        Edition = meter.Edition switch
        {
            Core.Wled.Edition.Desk => "Desk, single-sided",
            Core.Wled.Edition.Doorway => "Doorway, stars on both faces",
            _ => "BrineZo",
        };
        Link = Words.LinkText(meter);
        // A meter showing nothing gets Off, so the drawing shows it dark.
        Shown = meter.Showing ?? Status.Off;
        // Words are taken from the labels passed in, which may be null; Labels below falls back to
        // the defaults.
        Showing = meter.Showing is { } shown ? Words.LevelChoice(shown, labels) : "Off";
        Labels = labels ?? LevelLabels.Default;
        Firmware = Words.FirmwareText(meter);
        Presets = Words.PresetsText(meter.PresetsUpToDate);
        Look = look;
        // Anything but Linked, including Problem or neutral states, leaves the meter unconnected,
        // which also turns off Flash.
        Connected = meter.Connection == MeterConnection.Connected;
        OnUsb = meter.Link == LinkKind.Usb;
        // Wi-Fi only counts as ready on USB with a known address; otherwise the button offers
        // setup instead of a change.
        WifiReady = OnUsb && meter.Ip != null;
    }

    /// <summary>Flashes the meter so it can be told apart from the others.</summary>
    [RelayCommand]
    private async Task Flash()
    {
        // Set before the await so the button is disabled at once; finally clears it even when
        // identifying throws.
        Flashing = true;
        try { await _page.Commands.IdentifyMeterAsync(Mac); }
        finally { Flashing = false; }
    }

    /// <summary>Opens the wizard with this one already chosen, so there's no second list to find it in.</summary>
    [RelayCommand]
    private void MoveToWifi() => _page.Commands.OpenWizardAt(Mac);

    /// <summary>Asks first, then forgets the meter. It can be added again later.</summary>
    [RelayCommand]
    private async Task Forget()
    {
        // The meter is forgotten only if the dialog confirms; Cancel or closing the dialog leaves
        // it as it was.
        if (await ConfirmDialog.AskAsync(_page.Owner(), "Forget " + Label + "?",
                "It turns off and this PC stops driving it. You can add it again with Add a meter.", "Forget", true, "Cancel"))
            await _page.Commands.ForgetMeterAsync(Mac);
    }
}
