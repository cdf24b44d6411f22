/*
 * Builds the card control that shows one calendar link. Its text bindings read Label, Masked,
 * Status and IsProblem from the object in the card's inherited DataContext. The Remove button
 * reaches the enclosing UserControl's CalendarLinks.RemoveCommand and passes that same object as
 * the parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace BrineZo.App.Views.Settings;

public partial class SourcesPage : UserControl
{
    /// <summary>
    /// Each call returns a new control tree, so cards never share child controls.
    /// </summary>
    private Control BuildCalendarLinkCard()
    {
        // FindResource returns null when the key is missing or the resource is not a brush, which
        // leaves the property at its default.
        var card = new Border {
            Background = this.FindResource("BmBgBrush") as IBrush,
            BorderBrush = this.FindResource("BmLineBrush") as IBrush,
            BorderThickness = new Thickness(1, 1, 1, 1),
            CornerRadius = new CornerRadius(10, 10, 10, 10),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var grid = new Grid();
        // The star column gives the details all leftover width, and the Auto column sizes to the
        // button, keeping it at its natural width on the right.
        grid.ColumnDefinitions = new ColumnDefinitions {
            new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            },
            new ColumnDefinition {
                Width = new GridLength(0, GridUnitType.Auto)
            }
        };
        card.Child = grid;
        var details = new StackPanel {
            Spacing = 2,
        };
        grid.Children.Add(details);
        var header = new StackPanel {
            Orientation = Orientation.Horizontal,
            Spacing = 10
        };
        details.Children.Add(header);
        var name = new TextBlock {
            FontWeight = FontWeight.SemiBold,
            [!TextBlock.TextProperty] = new Binding("Label")
        };
        header.Children.Add(name);
        var url = new TextBlock {
            FontFamily = this.FindResource("BmMonoFont") as FontFamily ?? FontFamily.Default,
            FontSize = 12,
            Foreground = this.FindResource("BmMutedBrush") as IBrush,
            VerticalAlignment = VerticalAlignment.Center,
            [!TextBlock.TextProperty] = new Binding("Masked")
        };
        header.Children.Add(url);
        var status = new TextBlock {
            FontSize = 12,
            Classes = { "muted" },
            [!TextBlock.TextProperty] = new Binding("Status")
        };
        // Adds the "alert" class while IsProblem is true and removes it when false, on top of the
        // fixed "muted" class.
        status.BindClass("alert", new Binding("IsProblem"), null!);
        details.Children.Add(status);
        var removeButton = new Button {
            Classes = { "destructive" },
            Content = "Remove",
            VerticalAlignment = VerticalAlignment.Center,
            [!Button.CommandProperty] = new Binding("DataContext.CalendarLinks.RemoveCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!AutomationProperties.NameProperty] = new Binding("Label")
            {
                StringFormat = "Remove {0}"
            }
        };
        // The details panel stays in column 0 by default.
        Grid.SetColumn(removeButton, 1);
        grid.Children.Add(removeButton);
        return card;
    }
}
