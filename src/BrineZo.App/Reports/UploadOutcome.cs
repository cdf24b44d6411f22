namespace BrineZo.App.Reports;

/// <summary>Whether the report service took a report.</summary>
public enum UploadOutcome
{
    Sent,
    Failed,
}
