namespace BrineZo.Core.Settings;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>The signal names and label wording: which pack, and per-known-event name/label overrides.</summary>
public sealed record LabelsSection
{
    /// <summary>Which built-in label pack (wording) to use; affects text only, never levels.</summary>
    [JsonConverter(typeof(SettingsJson.LenientLabelPack))]
    public LabelPack Pack { get; init; }
    /// <summary>Per-known-event display-name overrides, keyed by event key (e.g. "speaker", "will-call").</summary>
    public IReadOnlyDictionary<string, string> Names { get; init; } = new Dictionary<string, string>();
}
