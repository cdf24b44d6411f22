using Avalonia.Controls;
using Avalonia.Interactivity;

namespace BrineZo.App.Views;

/// <summary>The third-party notices: the packages BrineZo ships, their versions and licences, read
/// from the text file that ships beside the program.</summary>
public partial class NoticesWindow : Window
{
    /// <summary>The notices file, beside the program.</summary>
    public static string FilePath => Path.Combine(AppContext.BaseDirectory, "ThirdPartyNotices.txt");

    public NoticesWindow()
    {
        InitializeComponent();
        // A copy with the file missing says so rather than showing an empty window.
        NoticesText.Text = File.Exists(FilePath)
            ? File.ReadAllText(FilePath)
            : "The notices file is missing from BrineZo's folder (" + FilePath + "). Reinstalling BrineZo puts it back.";
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
