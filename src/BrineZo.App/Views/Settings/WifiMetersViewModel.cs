/*
 * Lists meters found on the Wi-Fi or probed at a typed IPv4 address, then claims one at a time by
 * waiting for a tap on the meter. Searches and probes get the MACs already in settings so those
 * meters are left out, and Update drops rows whose MAC has since been claimed. While a claim runs,
 * _claim holds its cancellation source, which blocks a second claim and disables adding by
 * address. A successful claim removes the row, adds the meter through the controller and raises
 * Claimed. NothingFound and CanAdd have no backing fields, so every change that affects them
 * raises their change notices by hand.
 */
using System.Collections.ObjectModel;
using BrineZo.App.Services;
using BrineZo.Core.Settings;
using BrineZo.Meters;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views.Settings;

/// <summary>Search the Wi-Fi for new meters, or add one by IP, and claim each by a tap.</summary>
public sealed partial class WifiMetersViewModel : ObservableObject
{
    private readonly AppController _controller;
    private readonly MeterSetup _setup;
    private readonly TimeSpan? _tapWindow;
    /// <summary>
    /// Non-null only while a claim is running, and it serves as the busy flag for ClaimAsync and
    /// CanAdd.
    /// </summary>
    private CancellationTokenSource? _claim;
    private AppSnapshot _snapshot;

    public WifiMetersViewModel(AppController controller, MeterSetup setup, TimeSpan? tapWindow = null)
    {
        _controller = controller;
        _setup = setup;
        _tapWindow = tapWindow;
        _snapshot = controller.Snapshot;
    }

    public ObservableCollection<FoundMeterViewModel> Found { get; } = [];

    [ObservableProperty]
    private bool searching;

    [ObservableProperty]
    private bool searched;

    [ObservableProperty]
    private string address = "";

    [ObservableProperty]
    private string? addressError;

    [ObservableProperty]
    private bool probing;

    /// <summary>A failed search says so, so the page never looks broken.</summary>
    public bool NothingFound => Searched && !Searching && Found.Count == 0;
    public bool CanAdd => Validation.IsIpv4(Address.Trim()) && !Probing && _claim is null;

    /// <summary>
    /// Rebuilt from the current snapshot on each read, so it follows the latest Update.
    /// </summary>
    private IReadOnlyCollection<string> ClaimedMacs =>
        _snapshot.Settings.Meters.Select(m => m.Mac).ToList();

    /// <summary>A meter added elsewhere leaves the list it was found in.</summary>
    public void Update(AppSnapshot snapshot)
    {
        _snapshot = snapshot;
        // ToList copies the matches first, so removing rows does not disturb the enumeration, and
        // MACs compare without regard to case.
        foreach (var found in Found.Where(f => ClaimedMacs.Contains(f.Mac, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            Found.Remove(found);
        }
        OnPropertyChanged(nameof(NothingFound));
    }

    public void Opened()
    {
        if (!Searching)
        {
            _ = SearchAsync();
        }
    }

    [RelayCommand]
    public async Task SearchAsync()
    {
        if (Searching)
        {
            return;
        }
        Searching = true;
        try
        {
            var found = await _setup.FindOnWifiAsync(ClaimedMacs);
            // Idle rows the new scan no longer sees are dropped: their reading was stale.
            foreach (var gone in Found.Where(f => f.State == ClaimState.Idle && found.All(m => m.Mac != f.Mac)).ToList())
            {
                Found.Remove(gone);
            }
            // Adds only meters not already shown, so a row that is mid-claim or failed keeps its
            // state across rescans.
            foreach (var meter in found.Where(m => Found.All(f => f.Mac != m.Mac) && !ClaimedMacs.Contains(m.Mac, StringComparer.OrdinalIgnoreCase)))
            {
                Found.Add(new FoundMeterViewModel(meter, this));
            }
        }
        catch (Exception)
        {
            // The searched flag is what the user sees; say nothing more here.
        }
        finally
        {
            // The finally block also runs after a failed scan, so Searched is still set and
            // NothingFound can show.
            Searching = false;
            Searched = true;
        }
    }

    [RelayCommand]
    public async Task AddByIpAsync()
    {
        // CanAdd is also false while probing or claiming, and in that case the same address hint
        // is shown.
        if (!CanAdd)
        {
            AddressError = "Type an address like 192.168.1.48.";
            return;
        }
        Probing = true;
        AddressResult result;
        try
        {
            result = await _setup.ProbeAddressAsync(Address, ClaimedMacs);
        }
        finally
        {
            // Probing is cleared even if the probe throws, and the exception then leaves the
            // command.
            Probing = false;
        }
        AddressError = result.Outcome switch
        {
            AddressOutcome.Invalid => "Type an address like 192.168.1.48.",
            AddressOutcome.NoMeter => $"No BrineZo answered at {Address.Trim()}. Check the address and that this PC is on the same Wi-Fi.",
            AddressOutcome.AlreadyAdded => "That meter is already in your list.",
            _ => null,
        };
        if (result.Meter is not { } meter)
        {
            return;
        }
        Address = "";
        // Reuses the row the search already shows for this MAC, so the claim updates that row
        // instead of adding a duplicate.
        var row = Found.FirstOrDefault(f => f.Mac == meter.Mac) ?? new FoundMeterViewModel(meter, this);
        if (Found.All(f => f.Mac != meter.Mac))
        {
            Found.Add(row);
        }
        await ClaimAsync(row);
    }

    internal async Task ClaimAsync(FoundMeterViewModel row)
    {
        if (_claim is not null)
        {
            return;
        }
        // The using declaration disposes the source when the method ends, after the finally block
        // has cleared _claim.
        using var cts = new CancellationTokenSource();
        _claim = cts;
        OnPropertyChanged(nameof(CanAdd));
        var window = _tapWindow ?? ClaimService.DefaultTapWindow;
        row.State = ClaimState.Waiting;
        row.Message = null;
        // Rounds up so a partial second still counts, for example a 7.2 s window shows 8. Progress
        // starts full.
        row.SecondsLeft = (int)Math.Ceiling(window.TotalSeconds);
        row.Progress = 1;
        try
        {
            var result = await _setup.ClaimByTapAsync(row.Meter, window, new Progress<TimeSpan>(left =>
            {
                row.SecondsLeft = (int)Math.Ceiling(left.TotalSeconds);
                // Progress is the fraction of time left, for example 3 s left of 12 gives 0.25,
                // clamped to the 0 to 1 range.
                row.Progress = Math.Clamp(left / window, 0, 1);
            }), cts.Token);
            switch (result.Outcome)
            {
                case ClaimOutcome.Claimed:
                    Found.Remove(row);
                    await _controller.AddMeterAsync(result.Meter!);
                    Claimed?.Invoke(result.Meter!, row.Name);
                    break;
                case ClaimOutcome.TimedOut:
                    row.State = ClaimState.Failed;
                    row.Message = "Didn't see a tap. Try again, and touch the pad while the meter flashes.";
                    break;
                case ClaimOutcome.Unreachable:
                    row.State = ClaimState.Failed;
                    row.Message = "Couldn't reach that meter. Check it's powered and on your Wi-Fi.";
                    break;
                default:
                    // Any other outcome puts the row back to Idle with no message, so it can be
                    // claimed again.
                    row.State = ClaimState.Idle;
                    break;
            }
        }
        finally
        {
            // Cleared on every exit path, so a new claim can start after success, failure or an
            // exception.
            _claim = null;
            OnPropertyChanged(nameof(NothingFound));
            OnPropertyChanged(nameof(CanAdd));
        }
    }

    /// <summary>
    /// Only signals the token. ClaimAsync does its own cleanup when the claim call returns.
    /// </summary>
    internal void CancelClaim() => _claim?.Cancel();

    /// <summary>Raised once a meter is claimed and added, with the name its row showed.</summary>
    public event Action<MeterEntry, string>? Claimed;

    /// <summary>
    /// These hooks raise notices for the derived flags, because the generated setters only announce
    /// their own property.
    /// </summary>
    partial void OnSearchingChanged(bool value) => OnPropertyChanged(nameof(NothingFound));
    partial void OnSearchedChanged(bool value) => OnPropertyChanged(nameof(NothingFound));
    partial void OnAddressChanged(string value)
    {
        // Editing the address clears the last error right away.
        AddressError = null;
        OnPropertyChanged(nameof(CanAdd));
    }
    partial void OnProbingChanged(bool value) => OnPropertyChanged(nameof(CanAdd));
}
