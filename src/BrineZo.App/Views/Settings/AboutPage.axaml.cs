using Avalonia.Controls;

namespace BrineZo.App.Views.Settings;

/// <summary>Settings section: updates, start at sign-in, help, privacy, logs, and licenses.</summary>
public partial class AboutPage : UserControl
{
    /// <summary>
    /// Loads the markup; compiled bindings expect an AboutPageViewModel as DataContext.
    /// </summary>
    public AboutPage() => InitializeComponent();
}
