using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;

namespace BrineZo.App.Views;

/// <summary>The third-party notices: the packages BrineZo ships, their versions and licences, read
/// from the program's own resources, so no file of them lies beside the program (an update package
/// holds only the program's own files there).</summary>
public partial class NoticesWindow : Window
{
    /// <summary>The notices, a resource of the program.</summary>
    public static readonly Uri Notices = new("avares://BrineZo/ThirdPartyNotices.txt");

    /// <summary>Skia's native libraries' own notices, shown after ours; a build without Skia's package at hand has none.</summary>
    public static readonly Uri SkiaNotices = new("avares://BrineZo/THIRD-PARTY-NOTICES.Skia.txt");

    public NoticesWindow()
    {
        InitializeComponent();
        NoticesText.Text = Read(Notices) + (AssetLoader.Exists(SkiaNotices) ? "\n\n" + Read(SkiaNotices) : "");
    }

    private static string Read(Uri resource)
    {
        using var reader = new StreamReader(AssetLoader.Open(resource));
        return reader.ReadToEnd();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
