namespace BrineZo.App.Views.Settings;

using Avalonia.Controls;

/// <summary>Settings › Hold.</summary>
public partial class HoldPage : UserControl
{
    /// <summary>
    /// Loads the AXAML; compiled bindings expect a HoldPageViewModel DataContext.
    /// </summary>
    public HoldPage() => InitializeComponent();
}
