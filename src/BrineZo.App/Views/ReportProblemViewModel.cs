using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BrineZo.App.Reports;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Views;

/// <summary>
/// The report-a-problem sheet: a free-text description, an optional reply email, and two destinations —
/// send it, or save a zip and email it.
///
/// Nothing is sent until the user does it. Once a send has returned an id, Send stays disabled, so a second
/// press doesn't send a second report.
/// </summary>
public sealed partial class ReportProblemViewModel(
    Func<ReportRequest, CancellationToken, Task<ReportPackage>> build,
    IReportUploader uploader,
    Func<string, Task<string?>> pickSavePath,
    Action<string> openFolder,
    string previewFolder,
    string? crashFile = null,
    TimeProvider? time = null) : ObservableObject
{
    public const string GuideId = "R9";

    public const string PreviewedText = "Opened in Explorer. Nothing has been sent. Send and Save as file use exactly these files unless you change what you typed.";

    readonly Func<ReportRequest, CancellationToken, Task<ReportPackage>> _build = build;
    readonly IReportUploader _uploader = uploader;
    readonly Func<string, Task<string?>> _pickSavePath = pickSavePath;
    readonly Action<string> _openFolder = openFolder;
    readonly string _previewFolder = previewFolder;
    readonly TimeProvider _time = time ?? TimeProvider.System;
    readonly CancellationTokenSource _stop = new();

    (ReportRequest Request, ReportPackage Package)? _previewed;
    bool _closed;

    public string Title => "Report a problem";

    public string Lede => "Tell us what went wrong. Nothing is sent until you click Send.";

    public string SaveHelp => "Or save it as a file and email it to reports@support.example.";

    public string? CrashNote { get; } = crashFile is null ? null : "BrineZo closed unexpectedly" + (CrashReporter.TimeOf(crashFile) is { } at ? $" ({at.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)})" : "") + ". The crash details are included with the diagnostics.";

    /// <summary>The description is required; nothing is sent or saved while it's empty.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(Ready))]
    public partial string Description { get; set; } = "";

    /// <summary>Optional.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(EmailProblem), nameof(Ready))]
    public partial string Email { get; set; } = "";

    /// <summary>On by default.</summary>
    [ObservableProperty]
    public partial bool IncludeDiagnostics { get; set; } = true;

    /// <summary>
    /// Toggling Busy re-evaluates all three commands so nothing can start while another task runs.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand), nameof(SaveCommand), nameof(PreviewCommand)), NotifyPropertyChangedFor(nameof(Ready))]
    public partial bool Busy { get; set; }

    [ObservableProperty]
    public partial string Status { get; set; } = "";

    /// <summary>The id the server returned for an earlier send. Non-null means <see cref="SendCommand"/> won't send again.</summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SendCommand))]
    public partial string? ReportId { get; set; }

    /// <summary>True once a send has failed.</summary>
    [ObservableProperty]
    public partial bool SendFailed { get; set; }

    /// <summary>
    /// Empty input is allowed; only a non-blank value that fails the check is flagged.
    /// </summary>
    public string? EmailProblem => Email.Trim().Length != 0 && !ProblemReportBuilder.IsEmail(Email.Trim()) ? "That doesn't look like an email address." : null;

    public bool Ready => Description.Trim().Length > 0 && EmailProblem is null && !Busy;

    [RelayCommand(CanExecute = nameof(CanPreview))]
    async Task Preview()
    {
        await RunAsync("Building the report…", async ct =>
        {
            var request = Request();
            var package = await _build(request, ct);
            var folder = await Task.Run(() => ProblemReportBuilder.Unpack(package, _previewFolder), ct);
            // A Close during the unpack deleted the folder before these files landed, so they go
            // too, and nothing opens for a window that is gone.
            if (ct.IsCancellationRequested) { DeletePreview(folder); return; }
            // Stored only after the unpack succeeded, so a failed preview never becomes the
            // package Send or Save reuse.
            _previewed = (request, package);
            _openFolder(folder);
            Status = PreviewedText;

            // Not deleted here: the window may stay open, and the files are what Send and Save as file would use, so
            // deleting them here would make those buttons fail on a file the user just looked at in Explorer.
        });
    }

    /// <summary>
    /// The package to send or save: the one bundled for a Preview when it is for the same request, otherwise
    /// built now.
    /// </summary>
    async Task<ReportPackage> PackageAsync(CancellationToken ct)
    {
        var request = Request();
        // Reuses the previewed package only when the record-equal request matches, so any edit to
        // the description, email or the diagnostics box after a preview forces a fresh build
        // instead of sending stale files.
        return _previewed is (var previewedRequest, var previewed) && previewedRequest == request ? previewed : await _build(request, ct);
    }

    public void Close()
    {
        // Close can be called more than once; the guard keeps it to a single cancel and delete.
        if (_closed) return;
        _closed = true;
        _stop.Cancel();
        DeletePreview(_previewFolder);
    }

    public static void DeletePreview(string folder)
    {
        // Best effort: a file still held open elsewhere must not stop the window from closing, so
        // those errors are swallowed and the folder may be left behind.
        try { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    async Task Save()
    {
        // The local time in the name keeps saves made in different minutes from suggesting the
        // same file name.
        var suggested = $"brinezo-report-{_time.GetLocalNow():yyyyMMdd-HHmm}.zip";
        var path = await _pickSavePath(suggested);
        // A cancelled picker leaves Busy and Status untouched.
        if (path is null) { return; }

        await RunAsync("Saving…", async ct =>
        {
            var package = await PackageAsync(ct);
            await ProblemReportBuilder.SaveAsync(package, path, ct);
            Status = "Saved. Email it to reports@support.example.";
        });
    }

    [RelayCommand(CanExecute = nameof(CanSend))]
    async Task Send()
    {
        await RunAsync("Sending…", async ct =>
        {
            var package = await PackageAsync(ct);
            // A user who closed the window while the report was being built hasn't asked for it any more.
            ct.ThrowIfCancellationRequested();
            var result = await _uploader.SendAsync(package.Zip, ct);
            switch (result.Outcome)
            {
                // A Sent outcome without an id counts as a failure, because ReportId is what keeps
                // Send from going out twice.
                case UploadOutcome.Sent when result.Id is { } id:
                    // Setting this disables Send for the rest of the sheet's life; Save stays
                    // available.
                    ReportId = id;
                    SendFailed = false;
                    Status = $"Sent. Your report id is {id}.";
                    break;
                default:
                    SendFailed = true;
                    Status = "Couldn't send. Save as file instead?";
                    break;
            }
        });
    }

    async Task RunAsync(string working, Func<CancellationToken, Task> action)
    {
        // After Close the token is already cancelled and the preview folder deleted, so starting
        // new work would only fail.
        if (_closed) { return; }

        Busy = true;
        Status = working;
        // Every action gets the one window-wide token, so Close cancels whichever build, save or
        // send is running.
        try { await action(_stop.Token); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }  // window closed mid-task
        catch (Exception ex) { Status = $"Something went wrong ({ex.GetType().Name}). Try again, or save it as a file."; }
        finally { Busy = false; }
    }

    /// <summary>
    /// A blank or whitespace email becomes null, so the request carries no reply address rather
    /// than an empty one, and equality checks treat both the same.
    /// </summary>
    ReportRequest Request() => new(Description, Email.Trim().Length == 0 ? null : Email.Trim(), IncludeDiagnostics);

    bool CanSend() => Ready && ReportId is null;
    bool CanSave() => Ready;
    /// <summary>
    /// Preview ignores Ready, so a preview can be built before a description is written.
    /// </summary>
    bool CanPreview() => !Busy;
}
