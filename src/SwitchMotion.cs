using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Solbevan;

/// <summary>
/// Animates the settings toggle: on each change the knob stretches 24->32->24 over 420ms
/// while it travels with a slight overshoot, the fill fades in or out, and the knob's
/// glyphs crossfade. While pressed, the knob widens and stays against its side.
/// </summary>
internal static class SwitchMotion
{
    /// <summary>
    /// Inner track width; a knob of width w against the right side sits at Inner − w, so 24 gives
    /// 26.
    /// </summary>
    private const double Inner = 50;
    private const double KnobSize = 24;
    private const double HeldWidth = 30;     // knob width while pressed
    private const double TravelWidth = 32;

    /// <summary>Hooks the switch animations to the check box's state and mouse events.</summary>
    public static void Attach(CheckBox box)
    {
        // Shared per switch by the handlers below, so a release only undoes a press this switch
        // saw.
        bool held = false;

        // First layout shows the current state without animation.
        box.Loaded += (_, _) => Snap(box);
        box.Checked += (_, _) => Toggle(box);
        box.Unchecked += (_, _) => Toggle(box);

        // Preview so the press stance starts before the check box handles the click.
        box.PreviewMouseLeftButtonDown += (_, _) =>
        {
            if (!box.IsEnabled)
                return;
            held = true;
            Hold(box, true);
        };
        // Mouse capture ends on release and also when capture is taken away, so the knob always
        // returns.
        box.LostMouseCapture += (_, _) =>
        {
            if (!held)
                return;
            held = false;
            Hold(box, false);
        };
    }

    private static Parts Find(CheckBox box)
    {
        // Template parts exist only once the template is applied.
        box.ApplyTemplate();
        ControlTemplate template = box.Template;

        // FindName on the template with the control as owner finds this switch's own parts.
        var knob = template?.FindName("Knob", box) as FrameworkElement;
        var shift = template?.FindName("Shift", box) as TranslateTransform;
        var fill = template?.FindName("Fill", box) as UIElement;
        var on = template?.FindName("KnobOn", box) as UIElement;
        var off = template?.FindName("KnobOff", box) as UIElement;
        // A template without all five named parts gets no motion at all.
        if (knob is null || shift is null || fill is null || on is null || off is null)
            return null;

        return new Parts(knob, shift, fill, on, off);
    }

    /// Set the final values outright (no animation).
    private static void Snap(CheckBox box)
    {
        var p = Find(box);
        if (p is null)
            return;

        bool on = box.IsChecked == true;
        Motion.Set(p.Knob, FrameworkElement.WidthProperty, KnobSize);
        // 26 = Inner − KnobSize.
        Motion.Set(p.Shift, TranslateTransform.XProperty, on ? 26 : 0);
        Motion.Set(p.Fill, UIElement.OpacityProperty, on ? 1 : 0);
        Motion.Set(p.KnobOn, UIElement.OpacityProperty, on ? 1 : 0);
        Motion.Set(p.KnobOff, UIElement.OpacityProperty, on ? 0 : 1);
    }

    /// Width 24->32->24 at 0/38/100%, with the knob travelling to the other side.
    private static void Toggle(CheckBox box)
    {
        // Before loading or with reduced motion, state changes jump straight to the end.
        if (!box.IsLoaded || !Motion.On)
        {
            Snap(box);
            return;
        }
        var p = Find(box);
        if (p is null)
            return;

        bool on = box.IsChecked == true;

        var width = new DoubleAnimationUsingKeyFrames { Duration = Motion.Ms(420) };
        // Key frames start from the current width, which may be the held width of 30.
        width.KeyFrames.Add(new EasingDoubleKeyFrame(TravelWidth, KeyTime.FromPercent(0.38),
                                                     new CubicEase { EasingMode = EasingMode.EaseOut }));
        width.KeyFrames.Add(new EasingDoubleKeyFrame(KnobSize, KeyTime.FromPercent(1.0),
                                                     new CubicEase { EasingMode = EasingMode.EaseInOut }));
        p.Knob.BeginAnimation(FrameworkElement.WidthProperty, width);

        // BackEase overshoots slightly past the end position before settling.
        Motion.Animate(p.Shift, TranslateTransform.XProperty, on ? 26 : 0,
                       420, new BackEase { Amplitude = 0.32, EasingMode = EasingMode.EaseOut });

        Motion.Animate(p.Fill, UIElement.OpacityProperty, on ? 1 : 0, 260,
                       new CubicEase { EasingMode = EasingMode.EaseInOut }, on ? 40 : 0);
        Motion.Animate(p.KnobOn, UIElement.OpacityProperty, on ? 1 : 0, 260,
                       new CubicEase { EasingMode = EasingMode.EaseInOut }, on ? 80 : 0);
        Motion.Animate(p.KnobOff, UIElement.OpacityProperty, on ? 0 : 1, 260,
                       new CubicEase { EasingMode = EasingMode.EaseInOut }, on ? 80 : 0);
    }

    /// <summary>Width and travel only: the knob widens while pressed and stays against its side.</summary>
    private static void Hold(CheckBox box, bool down)
    {
        // Without motion the press stance is skipped entirely, not jumped.
        if (!box.IsLoaded || !Motion.On)
            return;
        var p = Find(box);
        if (p is null)
            return;

        bool on = box.IsChecked == true;
        double width = down ? HeldWidth : KnobSize;

        Motion.Animate(p.Knob, FrameworkElement.WidthProperty, width, 180);
        // When on, the wider knob moves left so its right edge stays at Inner: 50 − 30 = 20.
        Motion.Animate(p.Shift, TranslateTransform.XProperty, on ? Inner - width : 0, 180);
    }

    private sealed record Parts(FrameworkElement Knob, TranslateTransform Shift,
                                UIElement Fill, UIElement KnobOn, UIElement KnobOff);
}
