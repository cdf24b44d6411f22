using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Platform.Storage;

namespace BrineZo.App.Views;

/// <summary>The report-a-problem window on <see cref="ReportProblemViewModel"/>, the save picker it asks
/// for, and the offer to report a crash that ended the last run.</summary>
public partial class ReportProblemWindow : Window
{
    public ReportProblemWindow() => InitializeComponent();

    /// <summary>A window on <paramref name="model"/>; closing it closes the model, which stops any
    /// build or send and deletes the preview.</summary>
    public static Window Create(ReportProblemViewModel model)
    {
        var window = new ReportProblemWindow { DataContext = model };
        window.Closed += (_, _) => model.Close();
        return window;
    }

    /// <summary>Where to save the report's zip, or null when the picker is cancelled or gives no
    /// local path.</summary>
    public static async Task<string?> PickSavePathAsync(Window window, string name)
    {
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save the report",
            SuggestedFileName = name,
            DefaultExtension = "zip",
            FileTypeChoices = [new FilePickerFileType("Zip archive") { Patterns = ["*.zip"] }],
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Asks whether to report the crash that ended the last run. It opens at start with no
    /// other window about, so it stands alone rather than being modal; closing it counts as no.</summary>
    public static Task<bool> OfferAfterCrashAsync()
    {
        var offer = CrashOffer(out var answer);
        offer.Show();
        offer.Activate();
        return answer;
    }

    /// <summary>The offer's window, not yet shown; <paramref name="answer"/> ends when it closes.</summary>
    internal static Window CrashOffer(out Task<bool> answer)
    {
        var result = new TaskCompletionSource<bool>();
        var window = new Window
        {
            Title = "BrineZo closed unexpectedly",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            Topmost = true,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
        };
        var report = new Button { Content = "Report it…", Classes = { "primary" } };
        var later = new Button { Content = "Not now", IsCancel = true };
        report.Click += (_, _) => { result.TrySetResult(true); window.Close(); };
        later.Click += (_, _) => window.Close();
        window.Closed += (_, _) => result.TrySetResult(false);
        window.Content = new StackPanel
        {
            Margin = new(24),
            Spacing = 18,
            Children =
            {
                new TextBlock { Text = "BrineZo closed unexpectedly last time", Classes = { "title" } },
                new TextBlock { Text = "Would you like to tell us what happened? The crash details go with the report, and nothing is sent until you click Send.", Classes = { "help" } },
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 10, Children = { later, report } },
            },
        };
        answer = result.Task;
        return window;
    }
}
