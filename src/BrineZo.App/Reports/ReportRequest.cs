namespace BrineZo.App.Reports;

/// <summary>
/// Parameters of a report submission.
/// </summary>
/// <param name="Description">User description.</param>
/// <param name="Email">Contact email, or null for none.</param>
/// <param name="IncludeDiagnostics">Whether to attach diagnostics.</param>
public sealed record ReportRequest(string Description, string? Email, bool IncludeDiagnostics);
