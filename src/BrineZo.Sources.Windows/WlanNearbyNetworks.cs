/*
 * Lists nearby Wi-Fi networks through the native WLAN API on a thread-pool task. Read opens a
 * client handle, enumerates interfaces, asks each to scan, then fills two lists (available
 * networks and BSS entries) that NearbyNetworks.Merge joins into one row per SSID. ReadAvailable
 * and ReadBss return the native error code so Read can tell access denied apart from other
 * failures. The interface list, each network list and the handle are freed in finally blocks, and
 * a missing native library or entry point yields an empty result that is not flagged denied.
 */
using System.Runtime.InteropServices;
using BrineZo.Core;

namespace BrineZo.Sources.Windows;

public sealed class WlanNearbyNetworks : INearbyNetworks
{
    public Task<NearbyNetworksResult> ListAsync(CancellationToken ct = default) =>
        Task.Run(Read, ct);

    private static NearbyNetworksResult Read()
    {
        try
        {
            // A nonzero return means the handle could not be opened, which is reported as an empty
            // list rather than as denied.
            if (WlanNative.WlanOpenHandle(2, IntPtr.Zero, out _, out var handle) != 0)
                return new([], false);
            try
            {
                if (WlanNative.WlanEnumInterfaces(
                        handle, IntPtr.Zero, out var listPtr) != 0)
                    return new([], false);
                var available = new List<WlanAvailable>();
                var bsses = new List<WlanBss>();
                // Access denied is the only outcome that means something other
                // than an empty list.
                var denied = false;
                try
                {
                    var count = Marshal.ReadInt32(listPtr);
                    var size = Marshal.SizeOf<WlanNative.WLAN_INTERFACE_INFO>();
                    for (var i = 0; i < count; i++)
                    {
                        var iface = Marshal.PtrToStructure<WlanNative.WLAN_INTERFACE_INFO>(
                            listPtr + 8 + i * size);
                        var guid = iface.InterfaceGuid;
                        // The scan's return code is not checked, and the lists are read right away
                        // without waiting for the scan.
                        WlanNative.WlanScan(handle, ref guid,
                            IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                        denied |= ReadAvailable(handle, guid, available) == WlanNative.ERROR_ACCESS_DENIED;
                        denied |= ReadBss(handle, guid, bsses) == WlanNative.ERROR_ACCESS_DENIED;
                    }
                }
                finally { WlanNative.WlanFreeMemory(listPtr); }
                // Denied counts only when nothing was gathered. For example, if one interface is
                // denied and another returns three networks, denied is false.
                return new(NearbyNetworks.Merge(available, bsses), denied && available.Count == 0);
            }
            finally { WlanNative.WlanCloseHandle(handle, IntPtr.Zero); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return new([], false);
        }
    }

    private static uint ReadAvailable(IntPtr handle, Guid guid, List<WlanAvailable> into)
    {
        var code = WlanNative.WlanGetAvailableNetworkList(
            handle, ref guid, 0, IntPtr.Zero, out var listPtr);
        // The failure code is passed back unchanged so Read can spot access denied, and nothing is
        // added to the list.
        if (code != 0) return code;
        try
        {
            var count = Marshal.ReadInt32(listPtr);
            var size = Marshal.SizeOf<WlanNative.WLAN_AVAILABLE_NETWORK>();
            for (var i = 0; i < count; i++)
            {
                var net = Marshal.PtrToStructure<WlanNative.WLAN_AVAILABLE_NETWORK>(
                    listPtr + 8 + i * size);
                into.Add(new WlanAvailable(net.dot11Ssid.Text,
                    (int)net.wlanSignalQuality,
                    (net.dwFlags & WlanNative.WLAN_AVAILABLE_NETWORK_CONNECTED) != 0,
                    net.bSecurityEnabled));
            }
        }
        finally { WlanNative.WlanFreeMemory(listPtr); }
        return 0;
    }

    private static uint ReadBss(IntPtr handle, Guid guid, List<WlanBss> into)
    {
        var code = WlanNative.WlanGetNetworkBssList(handle, ref guid,
            IntPtr.Zero, WlanNative.Dot11BssTypeAny, false, IntPtr.Zero, out var bssListPtr);
        if (code != 0) return code;
        try
        {
            // The BSS list header has its total size at offset 0 and its item count at offset 4,
            // with entries starting at offset 8.
            var count = Marshal.ReadInt32(bssListPtr, 4);
            var size = Marshal.SizeOf<WlanNative.WLAN_BSS_ENTRY>();
            for (var i = 0; i < count; i++)
            {
                var bss = Marshal.PtrToStructure<WlanNative.WLAN_BSS_ENTRY>(
                    bssListPtr + 8 + i * size);
                // The centre frequency is in kHz, so 2437000 becomes 2437 MHz, which Merge counts
                // as 2.4 GHz.
                into.Add(new WlanBss(bss.dot11Ssid.Text, (int)(bss.ulChCenterFrequency / 1000)));
            }
        }
        finally { WlanNative.WlanFreeMemory(bssListPtr); }
        return 0;
    }
}
