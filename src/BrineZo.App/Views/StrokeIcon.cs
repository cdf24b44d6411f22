using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace BrineZo.App.Views;

/// <summary>
/// One of the app's icons: a shape drawn on a 24 × 24 grid (the BmIcon… geometries), stroked with
/// round ends or filled, scaled to the size the control is given.
/// </summary>
public sealed class StrokeIcon : Control
{
    public static readonly StyledProperty<Geometry?> DataProperty =
        AvaloniaProperty.Register<StrokeIcon, Geometry?>(nameof(Data));

    public static readonly StyledProperty<IBrush?> ForegroundProperty =
        AvaloniaProperty.Register<StrokeIcon, IBrush?>(nameof(Foreground), Brushes.White);

    public static readonly StyledProperty<bool> FilledProperty =
        AvaloniaProperty.Register<StrokeIcon, bool>(nameof(Filled));

    static StrokeIcon() => AffectsRender<StrokeIcon>(DataProperty, ForegroundProperty, FilledProperty);

    public Geometry? Data { get => GetValue(DataProperty); set => SetValue(DataProperty, value); }
    public IBrush? Foreground { get => GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public bool Filled { get => GetValue(FilledProperty); set => SetValue(FilledProperty, value); }

    public override void Render(DrawingContext context)
    {
        if (Data is not { } data || Foreground is not { } brush)
            return;
        // The grid is square, so the smaller side decides the scale and the shape is centred in
        // the other.
        var scale = Math.Min(Bounds.Width, Bounds.Height) / 24;
        var offset = new Vector((Bounds.Width - 24 * scale) / 2, (Bounds.Height - 24 * scale) / 2);
        using (context.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(offset)))
        {
            context.DrawGeometry(Filled ? brush : null,
                Filled ? null : new Pen(brush, 2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round), data);
        }
    }
}
