/*
 * A view model for the first-run wizard that leads through four steps: find a meter on USB, claim
 * it, optionally put it on Wi-Fi, and pick status sources. A meter is claimed either over USB, by
 * flashing it and confirming, or over Wi-Fi through WifiMetersViewModel. Update is fed app
 * snapshots, and on the Plug step it offers the first unclaimed USB meter that the user hasn't
 * rejected, jumping to Claim the first time each MAC appears. Generated change hooks call Refresh,
 * which rebuilds the step list and raises notifications for every computed property. Passing a MAC
 * at construction gives connect-only mode, which starts on Connect and closes after Done.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using BrineZo.App.Services;
using BrineZo.App.Views.Settings;
using BrineZo.Meters;
using BrineZo.Sources.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Wizard;

/// <summary>
/// Plug starts at 1, so the enum value is both the shown step number and the 1-based position
/// compared in Refresh.
/// </summary>
public enum WizardStep { Plug = 1, Claim, Connect, Sources }
public enum ConnectState { Idle, Connecting, Connected, Failed }

/// <summary>
/// Four screens. Finding a coworker's meter by mistake is prevented by the Claim screen.
/// </summary>
public sealed partial class WizardViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// The order must match WizardStep, and the length gives the total in StepText.
    /// </summary>
    private static readonly string[] StepLabels = ["Plug in", "Claim", "Connect", "Sources"];

    private readonly AppController _controller;
    private readonly MeterSetup _setup;
    private readonly INearbyNetworks? _networks;
    private readonly Action _close;
    private readonly Action _openFlyout;
    /// <summary>
    /// MACs the user rejected with NotThisOne. Update skips them, so the same plug isn't offered
    /// again. Matching ignores case.
    /// </summary>
    private readonly HashSet<string> _ignored = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// MACs that have already auto-advanced to Claim. Because Add returns false on a repeat, going
    /// Back to Plug with the same meter plugged in doesn't bounce straight back to Claim.
    /// </summary>
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The flash running on the USB meter, or null. StopFlashAsync clears and disposes it.
    /// </summary>
    private ClaimService.MeterFlash? _flash;
    /// <summary>
    /// The MAC of the meter claimed over USB in this wizard, or the one given for connect-only
    /// mode. It is the Wi-Fi provisioning target and, with UsbMeter, decides whether Connect is
    /// visited. A Wi-Fi claim clears it.
    /// </summary>
    private string? _meterMac;
    /// <summary>
    /// Set when the wizard closes through Done, Skip or Finish, so DisposeAsync doesn't mark first
    /// run done again.
    /// </summary>
    private bool _finished;
    /// <summary>
    /// Limits LoadNetworksAsync to one pair of reads per wizard.
    /// </summary>
    private bool _networksLoaded;

    public WizardViewModel(
        AppController controller,
        MeterSetup setup,
        SourcesPageViewModel sources,
        Action close,
        Action openFlyout,
        string? connectMac = null,
        TimeSpan? tapWindow = null,
        INearbyNetworks? networks = null)
    {
        _controller = controller;
        _setup = setup;
        _networks = networks;
        _close = close;
        _openFlyout = openFlyout;
        Sources = sources;
        Wifi = new WifiMetersViewModel(controller, setup, tapWindow);
        // DisposeAsync removes this handler.
        Wifi.Claimed += OnClaimedOverWifi;
        ConnectOnly = connectMac is not null;
        // Setting AddToWifi runs OnAddToWifiChanged, which clears StayOnUsb and starts reading
        // nearby networks.
        if (connectMac is not null) { _meterMac = connectMac; Step = WizardStep.Connect; AddToWifi = true; }
        // The first snapshot fills AlreadySetUp and, on Plug, may pick a USB meter and start the
        // claim flash right away.
        Update(controller.Snapshot);
        Refresh();
    }

    public bool ConnectOnly { get; }
    public string WindowTitle => ConnectOnly ? "Set up Wi-Fi" : "BrineZo setup";

    public WifiMetersViewModel Wifi { get; }
    public SourcesPageViewModel Sources { get; }

    [ObservableProperty] private WizardStep _step = WizardStep.Plug;
    [ObservableProperty] private IReadOnlyList<StepItem> _steps = [];
    [ObservableProperty] private DiscoveredMeter? _usbMeter;
    [ObservableProperty] private string? _alreadySetUp;
    [ObservableProperty] private bool _flashing;
    [ObservableProperty] private string? _claimMessage;
    [ObservableProperty] private string? _flashProblem;
    [ObservableProperty] private bool _stayOnUsb = true;
    [ObservableProperty] private bool _addToWifi;
    [ObservableProperty] private string _network = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private ConnectState _connectState = ConnectState.Idle;
    [ObservableProperty] private string? _connectMessage;
    [ObservableProperty] private bool _networksDenied;
    [ObservableProperty] private bool _pasteLink;

    /// <summary>Networks to suggest, read from what this machine can see.</summary>
    public ObservableCollection<NetworkChoice> Networks { get; } = [];

    /// <summary>A network this machine cannot reach is the one thing worth saying out loud.</summary>
    public string? NetworkHint => Networks.FirstOrDefault(n => n.Ssid == Network) is { Usable: false }
        ? "That network looks 5 GHz only. The meter needs 2.4 GHz; many routers offer both under one name, so it may still work."
        : null;

    // --- Pages ---
    public bool OnPlug => Step == WizardStep.Plug;
    public bool OnClaim => Step == WizardStep.Claim;
    public bool OnConnect => Step == WizardStep.Connect;
    public bool OnSources => Step == WizardStep.Sources;
    /// <summary>
    /// For example, Claim (2) gives "Step 2 of 4".
    /// </summary>
    public string StepText => $"Step {(int)Step} of {StepLabels.Length}";
    public bool ShowSteps => !ConnectOnly;
    public bool ShowBack => !ConnectOnly && Step != WizardStep.Plug;
    public bool ShowSkip => Step == WizardStep.Plug;

    // --- The meter on this machine ---
    public string UsbName => UsbMeter?.Info.Name ?? "";
    /// <summary>
    /// Shows the last four characters of the MAC in upper case.
    /// </summary>
    public string UsbShort => UsbMeter is { } m ? m.Mac[^4..].ToUpperInvariant() : "";
    public string UsbEdition => UsbMeter?.Info.Edition switch
    {
        Core.Wled.Edition.Desk => "Desk, single-sided",
        Core.Wled.Edition.Doorway => "Doorway, stars on both faces",
        _ => "BrineZo",
    };
    public string UsbLink => UsbMeter?.Port is { } p ? "USB · " + p : "";
    public string UsbFirmware => UsbMeter is { } m ? "WLED " + m.Info.Version : "";
    /// <summary>
    /// Once a claim message exists, it replaces the card.
    /// </summary>
    public bool ShowUsbCard => UsbMeter is not null && ClaimMessage is null;
    public bool Claimed => ClaimMessage is not null;
    public string ClaimHeading => UsbMeter is null ? "Claim a meter on your Wi-Fi" : "Is this your meter?";
    public string ClaimIntro => UsbMeter is null
        ? "Tap the top of your meter while it flashes, so coworkers on the same Wi-Fi never drive each other's meters."
        : "Found one on USB. It's flashing red and blue right now so you can tell which one it is.";

    // --- Connect ---
    public string Heading => Step switch
    {
        WizardStep.Plug => "Plug in your meter",
        WizardStep.Claim => ClaimHeading,
        WizardStep.Connect => ConnectOnly ? "Put it on your Wi-Fi" : "How should it connect?",
        _ => "Where does your status come from?",
    };
    public string Intro => Step switch
    {
        WizardStep.Plug => "Use the USB-C cable from the box and plug the meter into this PC. The app finds it on its own.",
        WizardStep.Claim => ClaimIntro,
        WizardStep.Connect => ConnectOnly
            ? "The meter stays plugged in while it joins. Once it's on Wi-Fi it can sit by the door on any USB charger."
            : "Keep it on the cable, or put it on your Wi-Fi so it can sit by the door. You can change this later.",
        _ => "Turn on what you use. Every source is optional, and you can change them later in Settings.",
    };
    public bool Connecting => ConnectState == ConnectState.Connecting;
    public bool ConnectFailed => ConnectState == ConnectState.Failed;
    public bool ConnectDone => ConnectState == ConnectState.Connected;
    public bool ShowWifiForm => AddToWifi && !ConnectDone;
    public bool ShowConnectStatus => ConnectMessage is not null && !ConnectDone;

    // --- Buttons ---
    public string NextLabel => Step switch
    {
        WizardStep.Connect when AddToWifi && ConnectState == ConnectState.Connecting => "Connecting…",
        WizardStep.Connect when AddToWifi && ConnectState != ConnectState.Connected => ConnectState == ConnectState.Failed ? "Try again" : "Connect",
        WizardStep.Connect when ConnectOnly => "Done",
        WizardStep.Sources => "Finish",
        _ => "Next",
    };

    /// <summary>
    /// On Plug, having only AlreadySetUp lets Next go straight to Sources. On Connect with Wi-Fi
    /// chosen, Next is allowed when connected, or when no attempt is running and a network name is
    /// set. The password may be empty.
    /// </summary>
    public bool CanNext => Step switch
    {
        WizardStep.Plug => UsbMeter is not null || AlreadySetUp is not null,
        WizardStep.Claim => Claimed,
        WizardStep.Connect => !AddToWifi || ConnectState == ConnectState.Connected
            || (ConnectState != ConnectState.Connecting && Network.Length > 0),
        _ => true,
    };

    /// <summary>
    /// These hooks only refresh, because the computed properties read these fields.
    /// </summary>
    partial void OnStepChanged(WizardStep value) => Refresh();
    partial void OnUsbMeterChanged(DiscoveredMeter? value) => Refresh();
    partial void OnAlreadySetUpChanged(string? value) => Refresh();
    partial void OnClaimMessageChanged(string? value) => Refresh();

    partial void OnStayOnUsbChanged(bool value)
    {
        // StayOnUsb and AddToWifi exclude each other. Only a true value clears the other one, so
        // the two hooks stop after one round.
        if (value) AddToWifi = false;
        Refresh();
    }

    partial void OnAddToWifiChanged(bool value)
    {
        if (value)
        {
            StayOnUsb = false;
            // Fire-and-forget. ReadNetworksAsync swallows listing failures.
            _ = LoadNetworksAsync();
        }
        Refresh();
    }

    partial void OnNetworkChanged(string value) => Refresh();
    partial void OnConnectStateChanged(ConnectState value) => Refresh();
    partial void OnConnectMessageChanged(string? value) => Refresh();

    /// <summary>Reads the nearby networks once per wizard, and again a few seconds later.</summary>
    private async Task LoadNetworksAsync()
    {
        // The flag is set before the first await, so toggling Wi-Fi again during the reads doesn't
        // start another pair.
        if (_networks is null || _networksLoaded) return;
        _networksLoaded = true;
        await ReadNetworksAsync();
        // A second read four seconds later can add entries or update the ones already listed.
        await Task.Delay(TimeSpan.FromSeconds(4));
        await ReadNetworksAsync();
    }

    private async Task ReadNetworksAsync()
    {
        NearbyNetworksResult result;
        // If listing fails, both Networks and NetworksDenied keep their previous values.
        try { result = await _networks!.ListAsync(); }
        catch (Exception) { return; }

        NetworksDenied = result.Denied;
        foreach (var choice in result.Networks.Select(NetworkChoice.From))
        {
            // Merges by SSID. New networks are appended and changed ones are replaced in place.
            // None are removed, so an earlier choice stays listed.
            var at = Networks.ToList().FindIndex(n => n.Ssid == choice.Ssid);
            if (at < 0) Networks.Add(choice);
            else if (Networks[at] != choice) Networks[at] = choice;
        }
        // Suggest the network this machine is on, if it offers 2.4 GHz.
        if (Network.Length == 0 && result.Networks.FirstOrDefault(n => n.Connected && n.Has24GHz) is { } on)
            Network = on.Ssid;
        // Also re-raises NetworkHint, which reads Networks.
        Refresh();
    }

    [RelayCommand]
    private static void OpenLocationSettings() =>
        AppLinks.Open(new Uri("ms-settings:privacy-location"));

    private void Refresh()
    {
        // Each item gets its 1-based number, a flag for steps before the current one, and a flag
        // for the current one. On Connect (3), steps 1 and 2 are flagged as before and step 3 as
        // current.
        Steps = StepLabels.Select((label, i) => new StepItem(i + 1, label, i + 1 < (int)Step, i + 1 == (int)Step)).ToList();
        // The computed properties raise no events of their own, so any new one must be added to
        // this list or the view won't update it.
        foreach (var name in new[] { nameof(OnPlug), nameof(OnClaim), nameof(OnConnect), nameof(OnSources), nameof(StepText), nameof(ShowBack), nameof(ShowSkip),
            nameof(UsbName), nameof(UsbShort), nameof(UsbEdition), nameof(UsbLink), nameof(UsbFirmware), nameof(ShowUsbCard), nameof(Claimed), nameof(ClaimHeading), nameof(ClaimIntro),
            nameof(Connecting), nameof(ConnectFailed), nameof(ConnectDone), nameof(NextLabel), nameof(CanNext), nameof(Heading), nameof(Intro), nameof(ShowWifiForm), nameof(ShowConnectStatus), nameof(NetworkHint) })
            OnPropertyChanged(name);
    }

    public void Update(AppSnapshot snapshot)
    {
        Wifi.Update(snapshot);
        Sources.Update(snapshot);

        // The app cannot see which wire a meter came in on, only which network answered.
        var wifi = snapshot.Meters.Where(m => m.Link == LinkKind.Wifi).Select(m => m.Label).ToList();
        // For example, Wi-Fi meters labelled Desk and Hall give "Already set up here: Desk,
        // Hall.".
        AlreadySetUp = wifi.Count > 0 ? "Already set up here: " + string.Join(", ", wifi) + "." : null;

        // USB detection runs only on Plug, so a meter picked earlier stays put on later steps.
        if (Step != WizardStep.Plug) return;
        var waiting = _controller.Meters.UnclaimedOnUsb.FirstOrDefault(m => !_ignored.Contains(m.Mac));
        // Assigns only when the MAC differs, so each snapshot doesn't re-raise change events. It
        // becomes null when nothing is waiting.
        if (waiting?.Mac != UsbMeter?.Mac) UsbMeter = waiting;
        // Only the first sighting of a MAC starts the claim, and it runs without being awaited.
        if (waiting is not null && _seen.Add(waiting.Mac)) _ = GoToClaimAsync();
    }

    [RelayCommand]
    private async Task Next()
    {
        switch (Step)
        {
            case WizardStep.Plug:
                // Without a USB meter, Next is only enabled through AlreadySetUp, so the wizard
                // skips to Sources.
                if (UsbMeter is not null) await GoToClaimAsync();
                else Step = WizardStep.Sources;
                break;
            case WizardStep.Claim:
                // Connect is only for a meter claimed over USB. A Wi-Fi claim clears both
                // _meterMac and UsbMeter, so it leads to Sources.
                Step = _meterMac is not null && UsbMeter is not null ? WizardStep.Connect : WizardStep.Sources;
                break;
            case WizardStep.Connect:
                // While not connected, Next provisions (or retries). After success, the next press
                // moves on or closes.
                if (AddToWifi && ConnectState != ConnectState.Connected) await ConnectAsync();
                else if (ConnectOnly) { _finished = true; _close(); }
                else Step = WizardStep.Sources;
                break;
            case WizardStep.Sources:
                await FinishAsync();
                break;
        }
    }

    [RelayCommand]
    private async Task Back()
    {
        switch (Step)
        {
            case WizardStep.Claim:
                // The flash is stopped before leaving Claim, so the meter doesn't keep flashing on
                // Plug.
                await StopFlashAsync();
                Step = WizardStep.Plug;
                break;
            case WizardStep.Connect: Step = WizardStep.Claim; break;
            // Mirrors the forward rule in Next, so Back skips Connect when it was skipped going
            // forward.
            case WizardStep.Sources: Step = _meterMac is not null && UsbMeter is not null ? WizardStep.Connect : WizardStep.Claim; break;
        }
    }

    [RelayCommand] private void FindOnWifi()
    {
        // Clearing UsbMeter switches the Claim texts to the Wi-Fi wording.
        UsbMeter = null;
        Step = WizardStep.Claim;
        Wifi.Opened();
    }

    [RelayCommand]
    private async Task Skip()
    {
        // Skip marks first run done and closes without opening the flyout.
        await MarkDoneAsync();
        _finished = true;
        _close();
    }

    private async Task FinishAsync()
    {
        await MarkDoneAsync();
        _finished = true;
        _close();
        // The flyout opens only after the wizard window is closed.
        _openFlyout();
    }

    private Task MarkDoneAsync() => _controller.UpdateSettingsAsync(s => s with
    {
        App = s.App with { FirstRunDone = true },
    });

    /// <summary>
    /// The meter answering on USB is proof it is not claimed, so the question here is whether it is
    /// wanted, and the flash is what lets a coworker's plug get told apart from your own.
    /// </summary>
    private async Task GoToClaimAsync()
    {
        // UsbMeter is captured first because it can change during the awaits below.
        var meter = UsbMeter;
        if (meter is null) return;
        Step = WizardStep.Claim;
        ClaimMessage = null;
        FlashProblem = null;
        Wifi.Opened();
        // Any earlier flash is ended before a new one starts, so at most one is held.
        await StopFlashAsync();
        _flash = await _setup.FlashAsync(meter);
        Flashing = _flash is not null;
        // When the flash fails, the user can still confirm the meter with UseThisMeter.
        if (_flash is null) FlashProblem = "Couldn't flash this meter. Unplug it and plug it back in, or use it anyway.";
    }

    [RelayCommand]
    private async Task UseThisMeter()
    {
        var meter = UsbMeter;
        if (meter is null) return;
        _flash?.Keep();
        await StopFlashAsync();
        var claimed = new ClaimService().ClaimByPlugIn(meter);
        // If ClaimByPlugIn returns null, nothing changes and the wizard stays on Claim.
        if (claimed is null) return;
        await _controller.AddMeterAsync(claimed);
        await _controller.TickAsync();
        _meterMac = claimed.Mac;
        // UsbShort still reads the USB meter here, because UsbMeter is not cleared on this path.
        ClaimMessage = $"Got it. {meter.Info.Name} · {UsbShort} is yours.";
        Step = WizardStep.Connect;
    }

    [RelayCommand]
    private async Task NotThisOne()
    {
        // Ignoring the MAC makes the Update call below move to the next waiting meter, or to none.
        if (UsbMeter is { } m) _ignored.Add(m.Mac);
        await StopFlashAsync();
        UsbMeter = null;
        Step = WizardStep.Plug;
        // Re-checks immediately instead of waiting for the next snapshot.
        Update(_controller.Snapshot);
    }

    private void OnClaimedOverWifi(Core.Settings.MeterEntry meter, string name)
    {
        // No USB MAC is left, so Next and Back both skip Connect after a Wi-Fi claim.
        _meterMac = null;
        UsbMeter = null;
        ClaimMessage = "Got it. " + name + " is yours.";
    }

    private async Task StopFlashAsync()
    {
        // The field is cleared before the await, so a second call made meanwhile won't dispose the
        // same flash twice.
        if (_flash is { } f) { _flash = null; await f.DisposeAsync(); }
        Flashing = false;
    }

    [RelayCommand] private void ShowPasteLink() => PasteLink = true;

    // --- Connect ---
    private async Task ConnectAsync()
    {
        // Does nothing without a claimed MAC or a network name. CanNext already requires the name.
        if (_meterMac is not null && Network.Length > 0) await ConnectToAsync(_meterMac, Network, Password);
    }

    private async Task ConnectToAsync(string mac, string network, string password)
    {
        ConnectState = ConnectState.Connecting;
        ConnectMessage = "Sending Wi-Fi details to the meter…";
        // Each outcome maps to a state and a message. Any outcome not listed counts as the meter
        // not answering.
        var result = await _controller.ProvisionWifiAsync(mac, network, password);
        (ConnectState, ConnectMessage) = result.Outcome switch
        {
            WifiSetupOutcome.Connected => (ConnectState.Connected, result.Address is not null ? "Connected as " + result.Address : "Connected"),
            WifiSetupOutcome.CouldNotConnect => (ConnectState.Failed, "Couldn't connect. Check the password, and that it's a 2.4 GHz network."),
            WifiSetupOutcome.InvalidInput => (ConnectState.Failed, "Network names are up to 32 characters and passwords up to 63."),
            WifiSetupOutcome.PortBusy => (ConnectState.Failed, "Another app is using the meter's USB port. Close it and try again."),
            _ => (ConnectState.Failed, "The meter didn't answer. Check the cable, unplug it and plug it back in, then try again."),
        };
        // The password is cleared only after success, so a failed attempt keeps it for Try again.
        if (ConnectState == ConnectState.Connected) Password = "";
    }

    public async ValueTask DisposeAsync()
    {
        Wifi.Claimed -= OnClaimedOverWifi;
        Wifi.CancelClaim();
        await StopFlashAsync();
        // Closing without Done, Skip or Finish still marks first run done, except in connect-only
        // mode.
        if (!_finished && !ConnectOnly) await MarkDoneAsync();
    }
}
