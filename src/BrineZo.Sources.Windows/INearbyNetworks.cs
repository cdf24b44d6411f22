namespace BrineZo.Sources.Windows;

/// <summary>
/// The Wi-Fi networks this machine can see, for the wizard's network picker.
/// </summary>
public interface INearbyNetworks
{
    Task<NearbyNetworksResult> ListAsync(CancellationToken ct = default);
}
