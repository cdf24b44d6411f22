using System.Text.Json.Nodes;

namespace BrineZo.Meters;

/// <summary>
/// Reads each meter's <c>/json/info</c> and <c>/json/state</c> at the address it was last reached
/// at, for the problem report. A meter with no address, or that doesn't answer, is left out.
/// </summary>
public sealed class HttpMeterReportReader : IMeterReportReader
{
    public async Task<IEnumerable<(string Name, JsonNode Document)>> ReadAsync(IReadOnlyList<MeterView> meters, CancellationToken ct)
    {
        var read = await Task.WhenAll(meters.Select(m => ReadAsync(m, ct)));
        return read.OfType<(string Name, JsonNode Document)>().ToList();
    }

    /// <summary>Named by edition and the MAC's last four characters, as the meter's label: <c>desk-4a3d</c>.</summary>
    private static async Task<(string Name, JsonNode Document)?> ReadAsync(MeterView meter, CancellationToken ct)
    {
        if (meter.Ip is null || !MeterScanner.TryParseAddress(meter.Ip, out var address))
            return null;
        await using var link = new WifiLink(address!);
        try
        {
            var document = new JsonObject
            {
                ["info"] = await link.GetJsonAsync("json/info", ct),
                ["state"] = await link.GetJsonAsync("json/state", ct),
            };
            return ($"{meter.Edition}-{meter.Mac[^4..]}".ToLowerInvariant(), document);
        }
        catch (MeterLinkException)
        {
            return null;
        }
    }
}
