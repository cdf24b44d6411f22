/*
 * Builds, in code rather than markup, the visual for one step of the wizard's step strip. The
 * returned horizontal panel holds a circular badge, a title and a trailing connector line. Every
 * changing part is bound to the Number, Title, IsCurrent, IsDone and IsUpcoming values on the data
 * context, so one builder serves each step. Brushes and fonts are looked up once from the window's
 * resources when the item is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;

namespace BrineZo.App.Views.Wizard;

public partial class WizardWindow : Window
{
    /// <summary>
    /// One entry of the step strip: a round dot holding the step number (or a
    /// check mark once done), the step title, and a short connector line.
    /// </summary>
    private Control BuildStepItem()
    {
        var item = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };

        // A corner radius of 14 is half the 28-unit width and height, which turns the border into
        // a circle.
        var dot = new Border
        {
            Width = 28,
            Height = 28,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
        };
        dot.Classes.Add("dot");
        // The bound booleans toggle the "current" and "done" classes, and the styles added below
        // select on those classes.
        dot.BindClass("current", new Binding("IsCurrent"), null!);
        dot.BindClass("done", new Binding("IsDone"), null!);

        dot.Styles.Add(new Style(x => x.OfType<Border>().Class("dot"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("BmSurfaceBrush")),
                new Setter(Border.BorderBrushProperty, this.FindResource("BmLineBrush")),
            },
        });
        // This selector matches two classes where the base style matches one, so for a current
        // step its gold background and border override the surface and line brushes.
        dot.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("current"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, this.FindResource("BmGoldBrush")),
                new Setter(Border.BorderBrushProperty, this.FindResource("BmGoldBrush")),
            },
        });
        // Only the border brush changes here, so a finished step keeps the surface background from
        // the base style and gets a gold outline around the check mark.
        dot.Styles.Add(new Style(x => x.OfType<Border>().Class("dot").Class("done"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, this.FindResource("BmGoldBrush")),
            },
        });

        // The three badge contents share one grid cell and so overlap. The bound flags decide
        // which one shows, and if more than one flag is true they draw on top of each other.
        var dotContent = new Grid();

        // Upcoming steps: muted number.
        var upcomingNumber = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Number and Title resolve against this item's data context, not the window's.
        upcomingNumber.Bind(TextBlock.TextProperty, new Binding("Number"));
        upcomingNumber.SetValue(TextBlock.FontFamilyProperty, this.FindResource("BmMonoFont"));
        upcomingNumber.SetValue(TextBlock.ForegroundProperty, this.FindResource("BmMutedBrush"));
        upcomingNumber.Bind(Visual.IsVisibleProperty, new Binding("IsUpcoming"));
        dotContent.Children.Add(upcomingNumber);

        // Current step: number on gold.
        var currentNumber = new TextBlock
        {
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        currentNumber.Bind(TextBlock.TextProperty, new Binding("Number"));
        currentNumber.SetValue(TextBlock.FontFamilyProperty, this.FindResource("BmMonoFont"));
        currentNumber.SetValue(TextBlock.ForegroundProperty, this.FindResource("BmOnGoldBrush"));
        currentNumber.Bind(Visual.IsVisibleProperty, new Binding("IsCurrent"));
        dotContent.Children.Add(currentNumber);

        // Finished steps: check mark.
        var check = new StrokeIcon
        {
            Width = 14,
            Height = 14,
        };
        check.SetValue(StrokeIcon.DataProperty, this.FindResource("BmIconCheck"));
        check.SetValue(StrokeIcon.ForegroundProperty, this.FindResource("BmGoldBrush"));
        check.Bind(Visual.IsVisibleProperty, new Binding("IsDone"));
        dotContent.Children.Add(check);

        dot.Child = dotContent;
        item.Children.Add(dot);

        var title = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 14,
        };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        // This method adds no style for the "muted" class.
        title.BindClass("muted", new Binding("IsUpcoming"), null!);
        item.Children.Add(title);

        // Every item gets a connector, the last one included. Its 4-unit left margin plus the
        // panel's 8-unit spacing leaves 12 units between the title and the line.
        var connector = new Border
        {
            Width = 28,
            Height = 1,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        connector.SetValue(Border.BackgroundProperty, this.FindResource("BmLineBrush"));
        item.Children.Add(connector);

        return item;
    }
}
