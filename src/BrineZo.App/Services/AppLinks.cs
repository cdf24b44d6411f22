using System.Diagnostics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;

namespace BrineZo.App.Services;

/// <summary>
/// The addresses the program links to, and opening them through the shell (the default browser,
/// or Explorer for a folder). An environment setting named BM_ and what it sets replaces an
/// address, so a run here can point them at the stand-ins.
/// </summary>
public static class AppLinks
{
    /// <summary>The setup guide; its topics are the guide ids the pages name. Null: no guide to show.</summary>
    public static Uri? SetupGuide { get; } = AppConfig.Address("BM_SETUP_GUIDE");

    /// <summary>The privacy policy; null hides its link.</summary>
    public static Uri? PrivacyPolicy { get; } = AppConfig.Address("BM_PRIVACY_POLICY");

    /// <summary>The source of the WLED build the meters run, which its licence asks to offer.</summary>
    public static Uri WledSource { get; } = AppConfig.Address("BM_WLED_SOURCE") ?? new("https://github.com/wled/WLED/tree/v16.0.1");

    /// <summary>Where problem reports are sent; HTTPS, as the uploader requires.</summary>
    public static Uri ReportService { get; } = AppConfig.Address("BM_REPORT_SERVICE") ?? new("https://reports.brinezo.example/v1/reports");

    /// <summary>Opens the guide at the topic its parameter names; off while there is no guide.</summary>
    public static ICommand OpenGuideCommand { get; } = new RelayCommand<string?>(
        topic => { if (SetupGuide is { } guide) Open(new Uri(guide, "#" + topic)); },
        _ => SetupGuide is not null);

    /// <summary>Opens an address with the program the system has for it. Never throws.</summary>
    public static void Open(Uri uri) => Shell(uri.IsFile ? uri.LocalPath : uri.AbsoluteUri);

    /// <summary>Opens a folder in the file manager, creating it first so the window has something to show.</summary>
    public static void OpenFolder(string path)
    {
        try { Directory.CreateDirectory(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        Shell(path);
    }

    private static void Shell(string target)
    {
        try
        {
            // The shell picks the program; on Linux .NET hands the target to xdg-open.
            using var _ = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Serilog.Log.ForContext(typeof(AppLinks)).Warning("Couldn't open a link: {Error}", e.Message);
        }
    }
}
