/*
 * Records holding scanned WLAN networks and per-BSS SSID frequency readings.
 */
#nullable enable
namespace BrineZo.Sources.Windows;

public sealed record WlanAvailable(string Ssid, int SignalQuality, bool Connected, bool Secured);

public sealed record WlanBss(string Ssid, int FrequencyMhz);
