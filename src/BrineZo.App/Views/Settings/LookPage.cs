/*
 * Builds accent-color swatch buttons and the view models behind swatches and preview chips. Each
 * view model sends picks back through a callback given at construction: a swatch passes itself and
 * a chip passes its Status. The owner of that callback sets IsSelected, which in turn refreshes
 * the spoken or accessible name.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Styling;
using BrineZo.App.Services;
using BrineZo.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Automation;
namespace BrineZo.App.Views.Settings;

public partial class LookPage : UserControl
{
    /// <summary>Template for one accent color swatch: a button holding a filled circle.</summary>
    public static readonly FuncDataTemplate<SwatchViewModel> SwatchTemplate = new((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("swatch");
        // The "selected" class follows IsSelected, so styles can mark the current swatch.
        button.BindClass("selected", new Binding(nameof(SwatchViewModel.IsSelected)), null);
        button.Bind(Button.CommandProperty, new Binding(nameof(SwatchViewModel.PickCommand)));
        // The screen-reader name wraps Spoken, e.g. "Accent color Teal, selected" for a selected
        // swatch named Teal.
        button.Bind(AutomationProperties.NameProperty,
            new Binding(nameof(SwatchViewModel.Spoken)) { StringFormat = "Accent color {0}" });
        button.Bind(ToolTip.TipProperty, new Binding(nameof(SwatchViewModel.Name)));

        var ellipse = new Ellipse { Width = 32, Height = 32 };
        ellipse.Bind(Shape.FillProperty,
            new Binding(nameof(SwatchViewModel.Color)) { Converter = Converters.HexBrush });
        button.Content = ellipse;

        return button;
    });
}

/// <summary>A selectable color swatch.</summary>
public sealed partial class SwatchViewModel : ObservableObject
{
    private readonly Action<SwatchViewModel> _pick;

    public SwatchViewModel(string name, string color, Action<SwatchViewModel> pick)
    {
        _pick = pick;
        Name = name;
        // Writing the field directly sets the color without raising a change notification during
        // construction.
        _color = color;
    }

    public string Name { get; }
    [ObservableProperty] private string _color;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Spoken))]
    private bool _isSelected;

    /// <summary>Swatch name plus the selection state.</summary>
    public string Spoken => IsSelected ? Name + ", selected" : Name;

    /// <summary>
    /// The generated PickCommand hands this swatch to the callback, which decides the selection.
    /// </summary>
    [RelayCommand]
    private void Pick() => _pick(this);
}

/// <summary>One preview sample chip.</summary>
public sealed partial class PreviewChipViewModel : ObservableObject
{
    private readonly Action<Status> _pick;

    public PreviewChipViewModel(Status status, Action<Status> pick)
    {
        _pick = pick;
        Status = status;
        // Labels start as LevelLabels.Default; assigning new labels raises change notifications
        // for Label and AccessibleName.
        _labels = LevelLabels.Default;
    }

    /// <summary>
    /// Label uses Words.Chip only for Off and Camera; any other status shows its integer value in
    /// invariant culture, e.g. value 2 shows "2".
    /// </summary>
    public Status Status { get; }

    /// <summary>Label shown on the chip — the level number, or the configured word for off and Flash.</summary>
    public string Label => Status is Core.Status.Off or Core.Status.Camera ? Words.Chip(Status, Labels) : ((int)Status).ToString(CultureInfo.InvariantCulture);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private bool _isSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Label))]
    [NotifyPropertyChangedFor(nameof(AccessibleName))]
    private LevelLabels _labels;

    /// <summary>"Preview Busy, selected" where the state is selected, otherwise "Preview Busy".</summary>
    public string AccessibleName =>
        $"Preview {Words.Name(Status, Labels)}{(IsSelected ? ", selected" : "")}";

    /// <summary>
    /// The callback receives the Status, not the chip.
    /// </summary>
    [RelayCommand]
    private void Pick() => _pick(Status);
}
