using System.Text.Json.Nodes;

namespace BrineZo.Meters;

/// <summary>
/// The part of a meter's WLED state the driver acts on: the preset showing and whether the
/// nightlight timer runs.
/// </summary>
/// <param name="Preset">WLED's <c>ps</c>; -1 when no preset is showing.</param>
/// <param name="NightlightOn">WLED's <c>nl.on</c>.</param>
public sealed record MeterState(int Preset, bool NightlightOn)
{
    /// <summary>
    /// Reads a bare state (<c>GET /json/state</c>) or the pushed shape
    /// <c>{"state":{…},"info":{…}}</c>. Null when the node carries no integer <c>ps</c>, so a reply
    /// such as <c>{"success":true}</c> is not taken for a state.
    /// </summary>
    public static MeterState? Parse(JsonNode? node)
    {
        var state = node is JsonObject o && o["state"] is JsonObject inner ? inner : node as JsonObject;
        if (state?["ps"] is not JsonValue ps || !ps.TryGetValue(out int preset))
            return null;
        var nightlight = state["nl"] is JsonObject nl && nl["on"] is JsonValue on && on.TryGetValue(out bool lit) && lit;
        return new MeterState(preset, nightlight);
    }
}
