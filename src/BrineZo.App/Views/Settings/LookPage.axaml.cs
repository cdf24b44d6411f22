/*
 * Avalonia user control whose constructor builds its visual tree from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrineZo.App.Views.Settings;

public partial class LookPage : UserControl
{
    public LookPage()
    {
        InitializeComponent();
    }
}
