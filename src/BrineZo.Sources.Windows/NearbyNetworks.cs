using BrineZo.Core;

namespace BrineZo.Sources.Windows;

/// <summary>
/// Merges one WLAN scan's visible networks and BSS entries into one row per SSID.
/// The 2.4 GHz band of a network can appear only in the BSS list, so the two are
/// joined on SSID.
/// </summary>
public static class NearbyNetworks
{
    /// <summary>One SSID across bands and interfaces, best signal kept; Connected and
    /// Secured are OR'd. Has24GHz is true unless the BSS list saw the SSID and heard
    /// none of it on 2.4 GHz.</summary>
    public static IReadOnlyList<NearbyNetwork> Merge(
        IEnumerable<WlanAvailable> available, IEnumerable<WlanBss> bss)
    {
        // A frequency strictly between 2000 and 3000 MHz counts as 2.4 GHz, e.g. 2412 yes, 5180
        // no.
        var bands = bss
            .Where(b => b.Ssid.Length > 0)
            .GroupBy(b => b.Ssid)
            .ToDictionary(g => g.Key,
                g => g.Any(b => b.FrequencyMhz is > 2000 and < 3000));
        // Networks with an empty SSID are dropped because they cannot be joined to BSS entries.
        return available
            .Where(n => n.Ssid.Length > 0)
            .GroupBy(n => n.Ssid)
            .Select(g => new NearbyNetwork(
                g.Key,
                g.Max(n => n.SignalQuality),
                g.Any(n => n.Connected),
                g.Any(n => n.Secured),
                !bands.TryGetValue(g.Key, out var in24) | in24))
            .OrderByDescending(n => n.Connected)
            .ThenByDescending(n => n.Has24GHz)
            .ThenByDescending(n => n.SignalQuality)
            .ThenBy(n => n.Ssid, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }
}
