using System.Text.Json.Nodes;

namespace BrineZo.Meters;

/// <summary>
/// Reads what each meter says about itself (its WLED info and state) for a problem report. A meter
/// that doesn't answer is left out.
/// </summary>
public interface IMeterReportReader
{
    /// <summary>One document per meter that answered, named for the report (lowercase letters,
    /// digits and hyphens).</summary>
    Task<IEnumerable<(string Name, JsonNode Document)>> ReadAsync(IReadOnlyList<MeterView> meters, CancellationToken ct);
}
