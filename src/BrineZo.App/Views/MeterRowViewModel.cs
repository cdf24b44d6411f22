using Avalonia.Media;

namespace BrineZo.App.Views;

/// <summary>One meter in the flyout: its name, how it is linked and whether it is connected.</summary>
/// <param name="Kind">"USB" or "Wi-Fi", empty while it hasn't been found.</param>
public sealed record MeterRowViewModel(string Name, string Kind, string State, IBrush StateBrush);
