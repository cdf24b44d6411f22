#nullable enable
namespace BrineZo.Sources.Windows;

/// <summary>One SSID as shown in the nearby-networks picker dialog. <c>Connected</c>
/// marks the adapter's current network; <c>Secured</c> marks a secured network;
/// <c>Has24GHz</c> marks a network seen on 2.4 GHz.</summary>
public sealed record NearbyNetwork(string Ssid, int SignalQuality, bool Connected, bool Secured, bool Has24GHz);

/// <summary>Result of a nearby-networks scan. <c>Denied</c> is true when network
/// scanning was not permitted.</summary>
public sealed record NearbyNetworksResult(IReadOnlyList<NearbyNetwork> Networks, bool Denied = false);
