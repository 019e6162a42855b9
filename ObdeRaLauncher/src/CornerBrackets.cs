/*
 * Draws an overlay of eight one-pixel lines, two legs at each corner of its own bounds. Brush,
 * Length and Inset are styled properties, and Render reads them again on every pass together with
 * the current Bounds, so the brackets follow the host's size. The control ignores pointer input
 * and may paint outside its box.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace ObdeRa.Launcher;

/// <summary>
/// The ornate corner brackets each panel carries
/// (styles.css <c>.panel::before/::after/.panel>.b1-.b4</c>): a short accent
/// mark at each of the four corners, the inset offset as well. They ride above
/// the panel's border, which is why they are their own layer rather than extra
/// paint on the panel itself.
/// </summary>
public sealed class CornerBrackets : Control
{
    public static readonly StyledProperty<IBrush?> BrushProperty =
        AvaloniaProperty.Register<CornerBrackets, IBrush?>(
            nameof(Brush), new SolidColorBrush(Color.Parse("#b3d8b061")));  // --accent @ 70%

    /// <summary>Leg length in px (14 on the hero frame, 12 on the panels).</summary>
    public static readonly StyledProperty<double> LengthProperty =
        AvaloniaProperty.Register<CornerBrackets, double>(nameof(Length), 14);

    /// <summary>Offset from the host's edge — the CSS <c>offset: -1px</c>.</summary>
    public static readonly StyledProperty<double> InsetProperty =
        AvaloniaProperty.Register<CornerBrackets, double>(nameof(Inset));

    /// <summary>
    /// Any change to these three properties invalidates the visual so Render runs again. Without
    /// this, a restyled brush or length would appear only after some unrelated redraw.
    /// </summary>
    static CornerBrackets() =>
        AffectsRender<CornerBrackets>(BrushProperty, LengthProperty, InsetProperty);

    public IBrush? Brush { get => GetValue(BrushProperty); set => SetValue(BrushProperty, value); }
    public double Length { get => GetValue(LengthProperty); set => SetValue(LengthProperty, value); }
    public double Inset { get => GetValue(InsetProperty); set => SetValue(InsetProperty, value); }

    public CornerBrackets()
    {
        // Pointer input passes through the brackets to the panel underneath.
        IsHitTestVisible = false;
        // Not clipping lets a negative Inset draw the lines past the control's edge.
        ClipToBounds = false;
    }

    public override void Render(DrawingContext ctx)
    {
        // A null brush draws no brackets at all.
        if (Brush is null)
        {
            return;
        }

        var pen = new Pen(Brush);   // 1px, flat caps

        void L(double ax, double ay, double bx, double by) =>
            ctx.DrawLine(pen, new Point(ax, ay), new Point(bx, by));

        // The half pixel centres each 1px stroke on a pixel row. For example, Inset 0 gives o =
        // 0.5, so the top line fills pixel row 0 exactly instead of blurring across two rows.
        double o = Inset + 0.5;     // crisp 1px lines
        double len = Length;
        // The right and bottom edges are measured back from the far side, so Width 200 with Inset
        // 0 gives right = 199.5. Legs are not clamped, so a Length above half the width makes the
        // legs of opposite corners overlap.
        double left = o, top = o, right = Bounds.Width - o, bottom = Bounds.Height - o;
        // Each pair of lines starts at the corner point and runs inward along one axis.
        L(left, top, left + len, top);
        L(left, top, left, top + len);

        L(right, top, right - len, top);
        L(right, top, right, top + len);

        L(left, bottom, left + len, bottom);
        L(left, bottom, left, bottom - len);

        L(right, bottom, right - len, bottom);
        L(right, bottom, right, bottom - len);
    }
}
