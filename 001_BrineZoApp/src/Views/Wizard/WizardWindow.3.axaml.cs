using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace BrineZo.App.Views.Wizard;

public partial class WizardWindow : Window
{
    public WizardWindow()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private static Control BuildStepItem()
    {
        // Bindings resolve against each row's data context.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // The muted class is applied whenever IsCurrent is false, so every step except the current
        // one is greyed; the binding updates the class as IsCurrent changes.
        title.BindClass("muted", new Binding("!IsCurrent"), null);
        grid.Children.Add(title);

        var detail = new TextBlock();
        // Column 1 is the Auto column, so the note takes only its own width and the title's star
        // column gets the rest.
        Grid.SetColumn(detail, 1);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        detail.Classes.Add("muted");
        detail.FontSize = 12;
        detail.Margin = new Thickness(16, 0, 0, 0);
        detail.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(detail);

        return grid;
    }
}
