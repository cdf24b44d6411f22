namespace BrineZo.Core.Settings;

/// <summary>
/// Init-only record: change a claimed light by copying it with a with expression.
/// </summary>
public sealed record MeterEntry
{
    /// <summary>MAC address of the claimed light.</summary>
    public string Mac { get; init; } = "";
    public Wled.Edition Edition { get; init; }
    public string? LastIp { get; init; }
    public string? LastPort { get; init; }
    public DateTimeOffset ClaimedAt { get; init; }
    /// <summary>Hash of the preset set written at claim time.</summary>
    public string? PresetsHash { get; init; }
}
