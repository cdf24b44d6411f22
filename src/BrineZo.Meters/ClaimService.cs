using BrineZo.Core.Settings;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>
/// Makes a found meter the user's. A meter on this PC's own cable is claimed as it is; one on the
/// Wi-Fi has to be touched while it flashes (<see cref="MeterSetup.ClaimByTapAsync"/>), so nobody
/// claims a coworker's meter by mistake.
/// </summary>
public sealed class ClaimService(TimeProvider? time = null)
{
    /// <summary>How long a Wi-Fi meter flashes waiting for its tap.</summary>
    public static readonly TimeSpan DefaultTapWindow = TimeSpan.FromSeconds(30);

    private readonly TimeProvider _time = time ?? TimeProvider.System;

    /// <summary>The claim record for a meter plugged into this PC; null when its MAC isn't one.</summary>
    public MeterEntry? ClaimByPlugIn(DiscoveredMeter meter) => Entry(meter, _time.GetUtcNow());

    /// <summary>
    /// The MAC lowercased without separators, as WLED reports it, so the settings and the hub's
    /// lookups agree. The address is the one the meter was reached at, else the one it reports.
    /// </summary>
    internal static MeterEntry? Entry(DiscoveredMeter meter, DateTimeOffset now)
    {
        var mac = meter.Mac.Replace(":", "").Replace("-", "").ToLowerInvariant();
        if (mac.Length != 12 || !mac.All(char.IsAsciiHexDigit))
            return null;
        return new MeterEntry
        {
            Mac = mac,
            Edition = meter.Info.Edition,
            LastIp = meter.Address is { } address ? MeterHub.AddressText(address) : meter.Info.Ip,
            LastPort = meter.Port,
            ClaimedAt = now,
        };
    }

    /// <summary>
    /// A meter flashing so the user can see which one it is. Disposing stops the flash, unless
    /// <see cref="Keep"/> said the meter is being claimed, when the hub's own status takes over.
    /// </summary>
    public sealed class MeterFlash : IAsyncDisposable
    {
        private readonly IMeterLink _link;
        private bool _kept;
        private int _disposed;

        internal MeterFlash(IMeterLink link) => _link = link;

        public void Keep() => _kept = true;

        public async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
                return;
            if (!_kept)
            {
                try
                {
                    await _link.SendAsync(Commands.Off());
                }
                catch (MeterLinkException)
                {
                    // Its nightlight puts it out within ten minutes anyway.
                }
            }
            await _link.DisposeAsync();
        }
    }
}
