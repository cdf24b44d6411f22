using BrineZo.Core;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>
/// Finding and claiming meters for the setup wizard and the Meters page: a browse of the Wi-Fi, a
/// typed address, the flash that shows which meter is which, and the claim by a tap on the flashing
/// meter. Works through the same locator as the hub, apart from it.
/// </summary>
public sealed class MeterSetup(IMeterLocator locator, TimeProvider? time)
{
    /// <summary>How long a meter's link gets to come up before it counts as unreachable.</summary>
    private static readonly TimeSpan ConnectWait = TimeSpan.FromSeconds(3);

    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>Meters announced on the Wi-Fi that aren't claimed yet.</summary>
    public async Task<IReadOnlyList<DiscoveredMeter>> FindOnWifiAsync(IReadOnlyCollection<string> claimedMacs)
    {
        var found = await locator.BrowseWifiAsync(CancellationToken.None);
        return found.Where(m => !claimedMacs.Contains(m.Mac, StringComparer.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Checks a typed <c>ip</c> or <c>ip:port</c>; the meter comes back only when it isn't claimed yet.</summary>
    public async Task<AddressResult> ProbeAddressAsync(string address, IReadOnlyCollection<string> claimedMacs)
    {
        if (!MeterScanner.TryParseAddress(address, out _))
            return new AddressResult(AddressOutcome.Invalid);
        if (await locator.ProbeWifiAsync(address, CancellationToken.None) is not { } meter)
            return new AddressResult(AddressOutcome.NoMeter);
        return claimedMacs.Contains(meter.Mac, StringComparer.OrdinalIgnoreCase)
            ? new AddressResult(AddressOutcome.AlreadyAdded)
            : new AddressResult(AddressOutcome.Found, meter);
    }

    /// <summary>Flashes the meter red and blue until the handle is disposed; null when it couldn't.</summary>
    public async Task<ClaimService.MeterFlash?> FlashAsync(DiscoveredMeter meter)
    {
        var link = locator.CreateLink(meter);
        if (await FlashOnAsync(link, meter, CancellationToken.None))
            return new ClaimService.MeterFlash(link);
        await link.DisposeAsync();
        return null;
    }

    /// <summary>
    /// Flashes the meter and waits up to <paramref name="window"/> for a touch on its pad, telling
    /// <paramref name="timeLeft"/> each second. A touch claims it; otherwise the flash is put out.
    /// </summary>
    public async Task<ClaimResult> ClaimByTapAsync(DiscoveredMeter meter, TimeSpan window, IProgress<TimeSpan> timeLeft,
        CancellationToken ct)
    {
        var taps = new TapDetector();
        var touched = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        await using var link = locator.CreateLink(meter);
        link.StateChanged += state =>
        {
            lock (taps)
                if (taps.Observe(state.Preset, _time.GetUtcNow()) is not null)
                    touched.TrySetResult();
        };

        try
        {
            if (!await FlashOnAsync(link, meter, ct, taps))
                return new ClaimResult(ClaimOutcome.Unreachable);
            var end = _time.GetUtcNow() + window;
            for (var left = window; left > TimeSpan.Zero; left = end - _time.GetUtcNow())
            {
                timeLeft.Report(left);
                var tick = Task.Delay(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1), _time, ct);
                if (await Task.WhenAny(touched.Task, tick) == touched.Task)
                    return new ClaimResult(ClaimOutcome.Claimed, ClaimService.Entry(meter, _time.GetUtcNow()));
                await tick;
            }
            timeLeft.Report(TimeSpan.Zero);
            await PutOutAsync(link);
            return new ClaimResult(ClaimOutcome.TimedOut);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            await PutOutAsync(link);
            return new ClaimResult(ClaimOutcome.Cancelled);
        }
    }

    /// <summary>
    /// Brings the link up and sends the camera flash as a raw state, so it shows on a meter that has
    /// no presets yet; the nightlight rides along, so a flash left behind goes out by itself. With
    /// <paramref name="taps"/>, the state before the flash is its baseline and the flash's own
    /// report isn't taken for a touch. False when the meter couldn't be reached or its edition is
    /// unknown.
    /// </summary>
    private async Task<bool> FlashOnAsync(IMeterLink link, DiscoveredMeter meter, CancellationToken ct, TapDetector? taps = null)
    {
        if (MeterLayout.For(meter.Info.Edition) is not { } layout)
            return false;
        link.Start();
        for (var waited = TimeSpan.Zero; !link.IsConnected && waited < ConnectWait; waited += TimeSpan.FromMilliseconds(50))
            await Task.Delay(TimeSpan.FromMilliseconds(50), _time, ct);
        if (!link.IsConnected)
            return false;

        var flash = PresetWriter.PreviewState(layout, new LookSettings(), Status.Camera);
        flash["nl"] = Commands.Show(Status.Camera, MeterDriver.NightlightDuration)["nl"]!.DeepClone();
        try
        {
            if (taps is not null)
            {
                var before = await link.GetStateAsync(ct);
                lock (taps)
                {
                    taps.Observe(before.Preset, _time.GetUtcNow());
                    taps.SentRaw(_time.GetUtcNow());
                }
            }
            await link.SendAsync(flash, ct);
            return true;
        }
        catch (MeterLinkException)
        {
            return false;
        }
    }

    private static async Task PutOutAsync(IMeterLink link)
    {
        try
        {
            await link.SendAsync(Commands.Off());
        }
        catch (MeterLinkException)
        {
        }
    }
}
