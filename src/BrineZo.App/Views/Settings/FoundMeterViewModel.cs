using BrineZo.Meters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>A meter found on the Wi-Fi that isn't yours yet: its name, and its claim while you tap it.</summary>
public sealed partial class FoundMeterViewModel(DiscoveredMeter meter, WifiMetersViewModel owner) : ObservableObject
{
    public DiscoveredMeter Meter { get; } = meter;
    public string Mac => Meter.Mac;
    public string Name => Meter.Info.Name;

    /// <summary>Where it answered, for telling two meters of the same name apart.</summary>
    public string Where => Meter.Address?.Host ?? Meter.Info.Ip ?? "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Waiting))]
    public partial ClaimState State { get; set; }

    /// <summary>Why the last claim failed; null while none did.</summary>
    [ObservableProperty] public partial string? Message { get; set; }

    [ObservableProperty] public partial int SecondsLeft { get; set; }

    /// <summary>From 1 down to 0 as the time for the tap runs out.</summary>
    [ObservableProperty] public partial double Progress { get; set; }

    /// <summary>Flashing, for a tap on its pad.</summary>
    public bool Waiting => State == ClaimState.Waiting;

    [RelayCommand]
    private Task Claim() => owner.ClaimAsync(this);

    [RelayCommand]
    private void Cancel() => owner.CancelClaim();
}
