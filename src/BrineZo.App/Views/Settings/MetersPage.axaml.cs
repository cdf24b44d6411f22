/*
 * Avalonia user control with no logic beyond loading its paired XAML markup.
 */
#pragma warning disable CS9107
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BrineZo.App.Views.Settings;

public partial class MetersPage : UserControl
{
    /// <summary>
    /// Loading in the constructor builds the markup-defined children before use.
    /// </summary>
    public MetersPage() => AvaloniaXamlLoader.Load(this);
}
