namespace BrineZo.Meters;

/// <summary>What checking a typed address found; <paramref name="Meter"/> is set only when it was found and not yet added.</summary>
public sealed record AddressResult(AddressOutcome Outcome, DiscoveredMeter? Meter = null);
