using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using BrineZo.Core;
using BrineZo.Core.Settings;
using BrineZo.Core.Wled;

namespace BrineZo.App.Views;

/// <summary>
/// A drawing of the meter showing a level in a look: six stars in a row, as many lit as the level
/// has (all six in the two flash colours for Flash, none for Off), in the level's star colour, and
/// the accent light along the bottom while it is on.
/// </summary>
public sealed class MeterPreview : Control
{
    public static readonly StyledProperty<Status> ShownProperty =
        AvaloniaProperty.Register<MeterPreview, Status>(nameof(Shown), Status.Off);

    public static readonly StyledProperty<LookSection?> LookProperty =
        AvaloniaProperty.Register<MeterPreview, LookSection?>(nameof(Look));

    public static readonly StyledProperty<LevelLabels?> LabelsProperty =
        AvaloniaProperty.Register<MeterPreview, LevelLabels?>(nameof(Labels));

    private static readonly IBrush Body = new SolidColorBrush(Color.Parse("#FF101216"));
    private static readonly IBrush Unlit = new SolidColorBrush(Color.Parse("#FF2A2E38"));

    static MeterPreview()
    {
        AffectsRender<MeterPreview>(ShownProperty, LookProperty, LabelsProperty);
        // Screen readers hear the level the drawing shows, in the person's own names.
        ShownProperty.Changed.AddClassHandler<MeterPreview>((m, _) => m.SayName());
        LabelsProperty.Changed.AddClassHandler<MeterPreview>((m, _) => m.SayName());
    }

    public Status Shown { get => GetValue(ShownProperty); set => SetValue(ShownProperty, value); }
    public LookSection? Look { get => GetValue(LookProperty); set => SetValue(LookProperty, value); }
    public LevelLabels? Labels { get => GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }

    private void SayName() => AutomationProperties.SetName(this,
        Shown == Status.Off ? "Meter off" : "Meter showing " + (Labels ?? LevelLabels.Default).Name(Shown));

    public override void Render(DrawingContext context)
    {
        var look = Look ?? new LookSection();
        var size = Bounds.Size;
        context.DrawRectangle(Body, null, new Rect(size), 8, 8);
        var lit = MeterLayout.Stars(Shown);
        // The star colour of a level, as the meter's presets pick it: levels past the ends use
        // the first or the last.
        var color = Hex(look.StarColors[Math.Clamp((int)Shown, 1, 6) - 1]);
        var lipHeight = size.Height * 0.12;
        var cell = Math.Min((size.Width - 8) / MeterLayout.StarsPerFace, size.Height - lipHeight - 12);
        var left = (size.Width - cell * MeterLayout.StarsPerFace) / 2;
        for (var i = 0; i < MeterLayout.StarsPerFace; i++)
        {
            IBrush fill = i >= lit ? Unlit
                : Shown == Status.Camera ? Hex(look.FlashColors[i % 2])
                : color;
            var star = Star(new Point(left + cell * (i + 0.5), (size.Height - lipHeight) / 2 + 2), cell * 0.42);
            context.DrawGeometry(fill, null, star);
        }
        if (look.AccentLight && Shown != Status.Off)
        {
            context.DrawRectangle(Hex(look.LipColor), null,
                new Rect(12, size.Height - lipHeight - 4, Math.Max(0, size.Width - 24), lipHeight), 2, 2);
        }
    }

    private static IBrush Hex(string hex) =>
        new SolidColorBrush(Color.TryParse(Validation.NormalizeColor(hex) ?? "#000000", out var c) ? c : Colors.Black);

    /// <summary>A five-pointed star around a centre.</summary>
    private static StreamGeometry Star(Point centre, double radius)
    {
        var geometry = new StreamGeometry();
        using var g = geometry.Open();
        for (var k = 0; k < 10; k++)
        {
            var r = k % 2 == 0 ? radius : radius * 0.45;
            var a = Math.PI * k / 5 - Math.PI / 2;
            var p = new Point(centre.X + r * Math.Cos(a), centre.Y + r * Math.Sin(a));
            if (k == 0) g.BeginFigure(p, true); else g.LineTo(p);
        }
        g.EndFigure(true);
        return geometry;
    }
}
