using Avalonia.Media;
using BrineZo.Core;

namespace BrineZo.App.Views;

/// <summary>One level on the flyout's row of chips. A value: the flyout swaps a chip only when
/// one of these changes, so the buttons keep their focus across snapshots.</summary>
/// <param name="Digit">The level's number, "!" for the flash.</param>
/// <param name="DigitBrush">The level's colour on the meter.</param>
/// <param name="IsSelected">The level held by hand.</param>
/// <param name="IsAvailable">A meter is there to show it.</param>
public sealed record ChipViewModel(Status Level, string Label, string Digit, IBrush DigitBrush,
    string Tooltip, string AccessibleName, bool IsSelected, bool IsAvailable)
{
    public bool IsCamera => Level == Status.Camera;
}
