using System.Text.Json.Nodes;

namespace BrineZo.Core.Agents;

/// <summary>
/// Result of reading the configuration: the read state and the parsed root object.
/// </summary>
public sealed record ConfigRead(ConfigReadState State, JsonObject? Root);
