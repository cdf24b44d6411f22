/*
 * Avalonia user control whose constructor only loads its XAML-defined content.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrineZo.App.Views.Settings;

public partial class LevelsPage : UserControl
{
    public LevelsPage() => InitializeComponent();
}
