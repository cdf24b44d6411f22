namespace BrineZo.App.Reports;

/// <summary>Sends a built report to the report service.</summary>
public interface IReportUploader
{
    /// <summary>Sends the zip; a failure comes back as a Failed result, not an exception.</summary>
    Task<UploadResult> SendAsync(byte[] zip, CancellationToken ct);
}
