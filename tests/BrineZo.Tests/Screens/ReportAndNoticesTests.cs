using System.IO.Compression;
using System.Xml.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using BrineZo.App.Reports;
using BrineZo.App.Views;
using BrineZo.Tests.Settings;

namespace BrineZo.Tests.Screens;

[Collection("Settings")]
public sealed class ReportAndNoticesTests
{
    [AvaloniaFact]
    public async Task The_report_window_previews_saves_and_sends_once_a_problem_is_described()
    {
        using var h = new SettingsHarness();
        var builder = new ProblemReportBuilder(new ReportSources
        {
            Snapshot = () => h.Controller.Snapshot,
            EngineTrace = h.Controller.EngineTrace,
            KnownSecrets = () => [],
            LogFolder = Path.Combine(h.Folder, "logs"),
            VelopackLog = Path.Combine(h.Folder, "velopack.log"),
            CrashFolder = Path.Combine(h.Folder, "crashes"),
        });
        var uploader = new RecordingUploader();
        var (preview, saveAs) = (Path.Combine(h.Folder, "preview"), Path.Combine(h.Folder, "saved.zip"));
        string? opened = null;
        var model = new ReportProblemViewModel(builder.BuildAsync, uploader, _ => Task.FromResult<string?>(saveAs),
            folder => opened = folder, preview);
        var window = ReportProblemWindow.Create(model);
        window.Show();

        // Nothing goes out without a description; a preview may come first.
        Assert.False(model.SendCommand.CanExecute(null));
        Assert.False(model.SaveCommand.CanExecute(null));
        await model.PreviewCommand.ExecuteAsync(null);
        Assert.Equal(preview, opened);
        Assert.True(File.Exists(Path.Combine(preview, "report.json")));

        window.FindControl<TextBox>("DescriptionBox")!.Text = "The meter stays red after a call";
        window.FindControl<TextBox>("EmailBox")!.Text = "not an address";
        Assert.False(model.SendCommand.CanExecute(null));
        window.FindControl<TextBox>("EmailBox")!.Text = "me@example.com";
        // Save and Send use exactly the files previewed for what was typed.
        await model.PreviewCommand.ExecuteAsync(null);
        await model.SaveCommand.ExecuteAsync(null);
        Assert.StartsWith("Saved.", model.Status);
        await model.SendCommand.ExecuteAsync(null);
        Assert.Equal("Sent. Your report id is R-1.", model.Status);
        Assert.False(model.SendCommand.CanExecute(null));
        Assert.Equal(File.ReadAllBytes(saveAs), Assert.Single(uploader.Sent));
        using (var zip = new ZipArchive(new MemoryStream(uploader.Sent[0])))
            Assert.Contains("The meter stays red after a call", new StreamReader(zip.GetEntry("report.json")!.Open()).ReadToEnd());

        // Closing the window closes the model: the preview goes.
        window.Close();
        Assert.False(Directory.Exists(preview));
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_crash_offer_answers_yes_only_from_its_report_button(bool report)
    {
        var offer = ReportProblemWindow.CrashOffer(out var answer);
        offer.Show();
        var buttons = offer.GetLogicalDescendants().OfType<Button>().ToList();
        if (report) buttons.Single(b => (string?)b.Content == "Report it…").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        else offer.Close();
        Assert.Equal(report, await answer.WaitAsync(TimeSpan.FromSeconds(2)));
        Assert.False(offer.IsVisible);
    }

    [AvaloniaFact]
    public void The_notices_name_every_package_the_projects_reference_at_its_version()
    {
        var window = new NoticesWindow();
        var text = window.FindControl<SelectableTextBlock>("NoticesText")!.Text!;
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "BrineZo.sln"))) root = root.Parent!;
        var references = root.GetDirectories("src").Single().GetDirectories().SelectMany(d => d.GetFiles("*.csproj"))
            .SelectMany(p => XDocument.Load(p.FullName).Descendants("PackageReference"))
            .Select(r => $"{r.Attribute("Include")!.Value} {r.Attribute("Version")!.Value}").Distinct().ToList();
        Assert.NotEmpty(references);
        Assert.All(references, r => Assert.Contains("\n" + r + "\n", text));
        // Skia's native libraries' own notices follow, from the program's resources too.
        Assert.Contains("SkiaSharp and HarfBuzzSharp incorporate third party material", text);
    }

    private sealed class RecordingUploader : IReportUploader
    {
        public readonly List<byte[]> Sent = [];

        public Task<UploadResult> SendAsync(byte[] zip, CancellationToken ct)
        {
            Sent.Add(zip);
            return Task.FromResult(new UploadResult(UploadOutcome.Sent, "R-" + Sent.Count));
        }
    }
}
