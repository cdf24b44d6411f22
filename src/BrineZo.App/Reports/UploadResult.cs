using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrineZo.App.Reports;

/// <summary>
/// The outcome of an upload.
/// </summary>
public sealed record UploadResult(
    UploadOutcome Outcome,
    string? Id = null,
    string? Problem = null);
