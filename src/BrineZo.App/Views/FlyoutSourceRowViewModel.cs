using Avalonia.Media;

namespace BrineZo.App.Views;

/// <summary>One source the flyout lists under "Listening to": its state and the level it asks for.
/// Apart from the Sources page's rows (Views.Settings.SourceRowViewModel), which set a source up.</summary>
/// <param name="Value">The level it asks for now ("3", "!" for the flash), empty when quiet.</param>
public sealed record FlyoutSourceRowViewModel(string Name, Geometry Icon, IBrush IconBrush, IBrush TextBrush,
    string Detail, IBrush DetailBrush, string Value);
