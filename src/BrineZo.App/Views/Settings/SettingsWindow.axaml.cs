using Avalonia.Controls;

namespace BrineZo.App.Views.Settings;

/// <summary>The settings window. Closing it only hides it, so it opens again as it was, until the
/// app quits and sets <see cref="AllowClose"/>.</summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow() => InitializeComponent();

    /// <summary>Set when the app quits: the next close really closes.</summary>
    public bool AllowClose { get; set; }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // A shutdown of the app or of Windows closes it like a quit does.
        if (AllowClose || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            return;
        e.Cancel = true;
        Hide();
        (DataContext as SettingsViewModel)?.Current?.Left();
    }
}
