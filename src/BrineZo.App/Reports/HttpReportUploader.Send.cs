using System.Net.Http.Headers;
using System.Text.Json;

namespace BrineZo.App.Reports;

/// <summary>
/// The upload itself: the zip is POSTed as application/zip, and a 2xx answer of at most
/// <see cref="MaxAnswerBytes"/> holding <c>{"id":"BM-…"}</c> means it was taken. Anything else,
/// including no answer before the deadline, is a failure the user can save around.
/// </summary>
public sealed partial class HttpReportUploader
{
    public async Task<UploadResult> SendAsync(byte[] zip, CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(_timeout);
        try
        {
            using var content = new ByteArrayContent(zip);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
            using var response = await _http.PostAsync(_endpoint, content, deadline.Token);
            if (!response.IsSuccessStatusCode)
                return Failed($"The report service answered {(int)response.StatusCode}.");

            // Read one byte past the limit, so an oversized answer is seen without reading it all.
            await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
            var answer = new byte[MaxAnswerBytes + 1];
            var length = 0;
            int read;
            while (length < answer.Length && (read = await stream.ReadAsync(answer.AsMemory(length), deadline.Token)) > 0)
                length += read;
            if (length > MaxAnswerBytes)
                return Failed("The report service's answer was too long.");

            using var json = JsonDocument.Parse(answer.AsMemory(0, length));
            var id = json.RootElement.ValueKind == JsonValueKind.Object
                     && json.RootElement.TryGetProperty("id", out var idElement)
                     && idElement.ValueKind == JsonValueKind.String ? idElement.GetString() : null;
            return IsReportId(id) ? new UploadResult(UploadOutcome.Sent, id) : Failed("The report service's answer had no report id.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Failed("The report service didn't answer in time.");
        }
        catch (JsonException)
        {
            return Failed("The report service's answer wasn't JSON.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            return Failed($"Couldn't reach the report service ({ex.GetType().Name}).");
        }
    }
}
