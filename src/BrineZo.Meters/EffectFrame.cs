using System;
using System.Text.Json.Nodes;
using BrineZo.Core;
using BrineZo.Core.Wled;
namespace BrineZo.Meters;
/// <summary>
/// One frame of a visual effect that renders a status onto a WLED payload.
/// </summary>
/// <param name="Build">Builds the full WLED JSON from the layout, the look settings, the status and an optional value.</param>
/// <param name="Hold">How long to display this frame before advancing to the next.</param>
public sealed record EffectFrame(Func<MeterLayout, LookSettings, Status, int?, JsonObject> Build, TimeSpan Hold);
