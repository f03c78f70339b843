using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Solbevan;

/// <summary>
/// A clipping container for the settings reveals.
///
/// <see cref="MeasureOverride"/> reports the content's natural height scaled by
/// <see cref="Progress"/>, while <see cref="ArrangeOverride"/> lays the content out at
/// natural size, so during a move the content is clipped rather than scaled. Alongside
/// the height, the content fades and settles a few pixels vertically on its own transform.
///
/// Because nothing scales, the caller can move whatever the reveal pushes with the same
/// duration (<see cref="LastDuration"/>), so both move together.
/// </summary>
internal sealed class Reveal : Decorator
{
    public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
        nameof(Progress), typeof(double), typeof(Reveal),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Counts Set calls so a finished older animation does not settle over a newer one.
    /// </summary>
    private int _run;

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    public Reveal(FrameworkElement content, bool open)
    {
        Child = content;
        // The content rides on its own transform for the small vertical settle.
        content.RenderTransform = _settle;
        IsOpen = open;
        // Progress 0 gives zero measured height; Collapsed also removes it from layout.
        Progress = open ? 1 : 0;
        Visibility = open ? Visibility.Visible : Visibility.Collapsed;
    }

    public bool IsOpen { get; private set; }

    /// <summary>How long the last move runs, so whatever the caller moves alongside can
    /// share the duration. Zero when nothing animated.</summary>
    public double LastDuration { get; private set; }

    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null)
            return default;

        // Unbounded height, so the content reports its natural height.
        Child.Measure(new Size(constraint.Width, double.PositiveInfinity));
        Size desired = Child.DesiredSize;
        // Progress outside 0..1 is clamped, so overshooting easings cannot grow or invert the
        // height.
        return new Size(desired.Width, desired.Height * Compat.Clamp(Progress, 0, 1));
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        // At natural height, anchored top-left and not scaled, across the full width.
        Child?.Arrange(new Rect(0, 0, arrangeSize.Width, Child.DesiredSize.Height));
        return arrangeSize;
    }

    // The content's own vertical offset.
    private readonly TranslateTransform _settle = new();

    public void Set(bool open)
    {
        // Repeated requests for the current state do nothing, so a running move is not restarted.
        if (open == IsOpen)
            return;
        IsOpen = open;
        int run = ++_run;
        var child = (FrameworkElement)Child;

        // Without motion, or while the host is not visible, jump to the final state.
        if (!Motion.On || (Parent as UIElement)?.IsVisible != true)
        {
            LastDuration = 0;
            Settle(open);
            return;
        }

        // Whether the box starts from closed, so the content must fade in from nothing.
        bool fresh = (Visibility != Visibility.Visible || Progress <= 0);
        Visibility = Visibility.Visible;
        ClipToBounds = true;

        // Forces a measure so DesiredSize is current after switching from Collapsed.
        UpdateLayout();

        // The duration grows with the content's height, within bounds.
        double height = child.DesiredSize.Height;
        // Opening 400px: 280 + 100 = 380ms; closing 400px: 220 + 60 = 280ms.
        double duration = open ? Compat.Clamp(280 + height * 0.25, 300, 520)
                               : Compat.Clamp(220 + height * 0.15, 240, 380);
        LastDuration = duration;

        var progress = new DoubleAnimation((open ? 1 : 0), Motion.Ms(duration))
        {
            EasingFunction = open ? Bezier.Decelerate : Bezier.Standard
        };
        progress.Completed += (_, _) =>
        {
            if (run == _run)
                Settle(open);
        };
        // Progress starts from its current value, so reversing mid-move continues smoothly.
        BeginAnimation(ProgressProperty, progress);

        if (open)
        {
            if (fresh)
            {
                Motion.Set(child, UIElement.OpacityProperty, 0);
                Motion.Set(_settle, TranslateTransform.YProperty, -6);
            }

            // The content fades in slightly after the box starts to grow and rises into place.
            Motion.Animate(child, UIElement.OpacityProperty, 1, duration * 0.75, Bezier.Decelerate, duration * 0.12);
            Motion.Animate(_settle, TranslateTransform.YProperty, 0, duration, Bezier.Decelerate);
            return;
        }

        // Closing: the content fades out early and lifts slightly while the box shrinks.
        Motion.Animate(child, UIElement.OpacityProperty, 0, duration * 0.55, Bezier.Accelerate);
        Motion.Animate(_settle, TranslateTransform.YProperty, -4, duration, Bezier.Standard);
    }

    private void Settle(bool open)
    {
        Motion.Set(this, ProgressProperty, open ? 1 : 0);
        ClipToBounds = false;
        Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // Content is left fully opaque even when closed, so the next open that starts fresh fades
        // it from 0 again.
        Motion.Set(Child, UIElement.OpacityProperty, 1);
        Motion.Set(_settle, TranslateTransform.YProperty, 0);
    }
}
