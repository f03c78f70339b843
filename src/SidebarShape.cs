using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Solbevan;

/// <summary>
/// The sidebar card and the active-row pill drawn as one silhouette: the pill has a
/// rounded left end and runs past the card's right edge, and two small concave corners
/// join it to that edge above and below.
/// </summary>
internal sealed class SidebarShape : FrameworkElement
{
    public static readonly DependencyProperty PillTopProperty = DependencyProperty.Register(
        nameof(PillTop), typeof(double), typeof(SidebarShape),
        new FrameworkPropertyMetadata(154.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// The card and surface colors, set by the host.
    public Brush Card { get; set; } = Brushes.LightGray;
    public Brush Surface { get; set; } = Brushes.White;

    public double PillTop { get => (double)GetValue(PillTopProperty); set => SetValue(PillTopProperty, value); }

    /// Moves the pill; jumps when motion is off or either position is unknown.
    public void MoveTo(double top, bool animate)
    {
        // NaN on either end has no animatable path, so the pill jumps instead.
        if (!animate || !SystemParameters.ClientAreaAnimation || double.IsNaN(top) || double.IsNaN(PillTop))
        {
            // Clearing the animation first lets the local value show; a running animation would
            // otherwise override it.
            BeginAnimation(PillTopProperty, null);
            PillTop = top;
            return;
        }

        var move = new DoubleAnimation(top, TimeSpan.FromMilliseconds(260))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        // A higher frame rate than the default keeps the sliding pill smooth.
        Timeline.SetDesiredFrameRate(move, 120);
        BeginAnimation(PillTopProperty, move);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRoundedRectangle(Card, null, new Rect(14, 14, 290, 872), 26.5, 26.5);

        double top = PillTop;
        // The pill is 58 high, which is twice the left-end radius b of 29.
        double bottom = top + 58;
        // A NaN top hides the pill and both concave corners; the card alone is drawn.
        if (double.IsNaN(top))
            return;

        // Each concave corner is a square corner with a quarter circle taken out of it.
        const double r = 27;
        var hatches = new StreamGeometry();
        using (StreamGeometryContext g = hatches.Open())
        {
            // 304 is the card's right edge (14 + 290), so each corner sits outside the card.
            g.BeginFigure(new Point(304, top - r), true, true);
            g.LineTo(new Point(304, top), false, false);
            g.LineTo(new Point(304 - r, top), false, false);
            // Arc from the pill's top edge back up the card edge, cutting a quarter circle of
            // radius 27 out of the square.
            g.ArcTo(new Point(304, top - r), new Size(r, r),
                    0, false, SweepDirection.Counterclockwise, false, false);

            g.BeginFigure(new Point(304, bottom + r), true, true);
            g.LineTo(new Point(304, bottom), false, false);
            g.LineTo(new Point(304 - r, bottom), false, false);
            g.ArcTo(new Point(304, bottom + r), new Size(r, r),
                    0, false, SweepDirection.Clockwise, false, false);
        }
        hatches.Freeze();
        dc.DrawGeometry(Surface, null, hatches);

        // The pill itself, with a semicircular left end.
        const double b = 29;
        var bulge = new StreamGeometry();
        using (StreamGeometryContext g = bulge.Open())
        {
            const double flank = 40;
            // Starts at 305, one pixel past the card edge, so no seam shows where the pill meets
            // the surface beyond it.
            g.BeginFigure(new Point(305, top), true, true);
            g.LineTo(new Point(flank + b, top), false, false);
            // Semicircle on the left, centred at x = 69 (40 + 29), spanning the full 58 height.
            g.ArcTo(new Point(flank + b, bottom), new Size(b, b),
                    0, false, SweepDirection.Counterclockwise, false, false);
            g.LineTo(new Point(305, bottom), false, false);
        }
        bulge.Freeze();
        dc.DrawGeometry(Surface, null, bulge);
    }
}
