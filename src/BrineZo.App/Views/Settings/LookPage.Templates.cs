using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace BrineZo.App.Views.Settings {
  public partial class LookPage : UserControl {
    // Theme presets are laid out as chips in a grid of eight columns.
    public static readonly ITemplate<Panel?> PresetPanelTemplate =
      new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 8 });

    /// <summary>
    /// Items are bound by property name only, so each preset must expose IsSelected, PickCommand,
    /// AccessibleName and Label. A renamed property fails quietly at run time, not at build.
    /// </summary>
    public static readonly IDataTemplate PresetChipTemplate = new FuncDataTemplate<object>((_, _) => {
      var button = new Button();
      button.Classes.Add("chip");
      button.Classes.Add("preview");
      // The "selected" style class follows IsSelected so styles can mark the current choice.
      button.BindClass("selected", new Binding("IsSelected"), null);
      button.Bind(Button.CommandProperty, new Binding("PickCommand"));
      button.Height = 44;
      button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));
      // The ellipsis keeps long labels inside the chip's grid cell instead of overflowing it.
      var text = new TextBlock {
        FontWeight = FontWeight.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis
      };
      text.Bind(TextBlock.TextProperty, new Binding("Label"));
      button.Content = text;
      return button;
    });

    // Star color swatches sit in a single horizontal row.
    public static readonly ITemplate<Panel?> StarSwatchPanelTemplate =
      new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });

    public static readonly IDataTemplate StarSwatchTemplate = new FuncDataTemplate<object>((_, _) => {
      var button = new Button();
      button.Classes.Add("swatch");
      button.BindClass("selected", new Binding("IsSelected"), null);
      button.Bind(Button.CommandProperty, new Binding("PickCommand"));
      // Screen readers hear the prefixed name: a Name of "Gold" is read as "Star color Gold",
      // while the tooltip shows it bare.
      button.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Star color {0}" });
      button.Bind(ToolTip.TipProperty, new Binding("Name"));
      var dot = new Ellipse { Width = 32, Height = 32 };
      // The Color string goes through the same converter as the level dot to become the fill brush.
      dot.Bind(Shape.FillProperty, new Binding("Color") { Converter = Converters.HexBrush });
      button.Content = dot;
      return button;
    });

    // One button per activity level, six to a row.
    public static readonly ITemplate<Panel?> LevelPanelTemplate =
      new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 6 });

    public static readonly IDataTemplate LevelButtonTemplate = new FuncDataTemplate<object>((_, _) => {
      var button = new Button();
      button.Classes.Add("levelbtn");
      button.BindClass("selected", new Binding("IsSelected"), null);
      button.Bind(Button.CommandProperty, new Binding("PickCommand"));
      // With Stretch, each button fills its grid cell less a 6-pixel gap on the right, and the
      // last column keeps that gap too.
      button.Margin = new Avalonia.Thickness(0, 0, 6, 0);
      button.HorizontalAlignment = HorizontalAlignment.Stretch;
      // A Name of "3" is announced as "Color for level 3".
      button.Bind(AutomationProperties.NameProperty, new Binding("Name") { StringFormat = "Color for level {0}" });
      var row = new StackPanel {
        Orientation = Orientation.Horizontal,
        Spacing = 6,
        HorizontalAlignment = HorizontalAlignment.Center
      };
      var dot = new Ellipse { Width = 12, Height = 12 };
      dot.Bind(Shape.FillProperty, new Binding("Color") { Converter = Converters.HexBrush });
      dot.VerticalAlignment = VerticalAlignment.Center;
      row.Children.Add(dot);
      var text = new TextBlock();
      text.Bind(TextBlock.TextProperty, new Binding("Name"));
      text.FontWeight = FontWeight.SemiBold;
      text.VerticalAlignment = VerticalAlignment.Center;
      row.Children.Add(text);
      button.Content = row;
      return button;
    });

    public static readonly ITemplate<Panel?> ColorRowPanelTemplate =
      new FuncTemplate<Panel?>(() => new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 });
  }
}
