using System.Collections.Generic;

namespace BrineZo.App.Reports;

/// <summary>
/// The result of building a field debug report: a zip archive plus what went into it
/// and what had to be trimmed to fit size limits, so the user sees exactly what they're
/// attaching.
/// </summary>
/// <param name="Zip">The zip archive bytes.</param>
/// <param name="Files">Device-prefixed names of the files included in the zip.</param>
/// <param name="Trimmed">Files dropped or trimmed below a complete copy because of the
/// size guardrails (empty when everything fit). Each entry is
/// "device/file - reason".</param>
public sealed record ReportPackage(byte[] Zip,
    IReadOnlyList<string> Files,
    IReadOnlyList<string> Trimmed);
