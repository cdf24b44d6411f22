/*
 * Browses the network for the given scan time and returns the addresses found, as URIs.
 */
namespace BrineZo.Meters;

public interface IMdnsSource
{
    Task<IReadOnlyList<Uri>> BrowseAsync(TimeSpan scanTime, CancellationToken ct);
}
