using Avalonia.Data.Converters;
using Avalonia.Media;
using BrineZo.Core.Settings;

namespace BrineZo.App.Views;

/// <summary>Value converters the views share.</summary>
public static class Converters
{
    /// <summary>Text in capitals, as the section headings show it.</summary>
    public static readonly IValueConverter Upper =
        new FuncValueConverter<string?, string?>(text => text?.ToUpperInvariant());

    /// <summary>A #RRGGBB colour as a brush; anything that isn't one draws nothing.</summary>
    public static readonly IValueConverter HexBrush =
        new FuncValueConverter<string?, IBrush?>(hex =>
            Validation.NormalizeColor(hex) is { } color ? new SolidColorBrush(Color.Parse(color)) : null);
}
