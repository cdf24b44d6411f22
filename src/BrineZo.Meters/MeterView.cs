using BrineZo.Core;
using BrineZo.Core.Wled;

namespace BrineZo.Meters;

/// <summary>
/// Immutable snapshot of one meter for the UI: MAC, how the app reaches it, what
/// it's reporting and its link state.
/// </summary>
public sealed record MeterView(
    string  Mac,
    Edition Edition,
    MeterConnection Connection,
    DateTimeOffset? OfflineSince,
    LinkKind?       Link,
    string? Ip,
    string? Port,
    string? Version,
    Status? Showing,
    int?    Signal = null,
    bool?   PresetsUpToDate = null)
{
    /// <summary>
    /// Names a meter by its edition and the last four characters of its MAC:
    /// <c>BrineZo · 4A3D</c>. An unknown edition is shown as "BrineZo".
    /// </summary>
    public string Label => $"{(Edition == Edition.Unknown ? "BrineZo" : Edition.ToString())} · " +
        Mac[^4..].ToUpperInvariant();
}
