/*
 * Wraps DoubleAnimation setup and instant value changes behind one pair of calls for Animatable
 * and UIElement targets. Animate and Set do not check On; callers do.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Solbevan;

/// Centralised animation helpers: honours SystemParameters.ClientAreaAnimation
/// so nothing moves when the user has reduced motion.
internal static class Motion
{
    public static bool On => SystemParameters.ClientAreaAnimation;

    public static Duration Ms(double ms) => new(TimeSpan.FromMilliseconds(ms));

    /// <summary>
    /// No From is given, so the animation starts from the current, possibly mid-animation, value
    /// and replaces any running one; the default ease is cubic ease-out.
    /// </summary>
    public static void Animate(Animatable target, DependencyProperty property, double to, double ms,
                               IEasingFunction ease = null, double delay = 0)
    {
        var a = new DoubleAnimation(to, Ms(ms))
        {
            EasingFunction = ease ?? new CubicEase { EasingMode = EasingMode.EaseOut },
            BeginTime = TimeSpan.FromMilliseconds(delay)
        };
        target.BeginAnimation(property, a);
    }

    /// <summary>
    /// Animatable and UIElement each declare their own BeginAnimation, hence one overload per base.
    /// </summary>
    public static void Animate(UIElement target, DependencyProperty property, double to, double ms,
                               IEasingFunction ease = null, double delay = 0)
    {
        var a = new DoubleAnimation(to, Ms(ms))
        {
            EasingFunction = ease ?? new CubicEase { EasingMode = EasingMode.EaseOut },
            BeginTime = TimeSpan.FromMilliseconds(delay)
        };
        target.BeginAnimation(property, a);
    }

    /// <summary>
    /// A finished animation holds its end value above the local value, so it is removed before
    /// SetValue.
    /// </summary>
    public static void Set(Animatable target, DependencyProperty property, double value)
    {
        target.BeginAnimation(property, null);
        target.SetValue(property, value);
    }

    public static void Set(UIElement target, DependencyProperty property, double value)
    {
        target.BeginAnimation(property, null);
        target.SetValue(property, value);
    }
}
