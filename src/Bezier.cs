/*
 * Maps a normalized time to eased progress along a cubic Bézier whose ends are fixed at (0,0) and
 * (1,1). Ease first solves the x polynomial for the curve parameter, by Newton steps and then
 * bisection if needed, and evaluates the y polynomial at that parameter.
 */
using System;
using System.Windows.Media.Animation;

namespace Solbevan;

/// Cubic-bezier easing from CSS-style control points, so motion can follow
/// exact timing curves rather than approximate them with a Back/Elastic.
internal sealed class Bezier : IEasingFunction
{
    private readonly double _x1, _y1, _x2, _y2;

    public Bezier(double x1, double y1, double x2, double y2)
    {
        _x1 = x1; _y1 = y1; _x2 = x2; _y2 = y2;
    }

    // Curves used by the reveals
    public static readonly Bezier Decelerate = new(0.2, 0.0, 0.0, 1.0);
    public static readonly Bezier Standard = new(0.4, 0.0, 0.2, 1.0);
    public static readonly Bezier Accelerate = new(0.4, 0.0, 1.0, 1.0);

    /// <summary>
    /// Power form of the cubic with endpoints 0 and 1 and inner control values a and b; for a=0.4,
    /// b=0.2 at t=0.5 it gives 0.35.
    /// </summary>
    private static double Curve(double a, double b, double t) =>
        ((1 - 3 * b + 3 * a) * t + (3 * b - 6 * a)) * t * t + 3 * a * t;

    private static double Slope(double a, double b, double t) =>
        3 * (1 - 3 * b + 3 * a) * t * t + 2 * (3 * b - 6 * a) * t + 3 * a;

    public double Ease(double normalizedTime)
    {
        double x = Compat.Clamp(normalizedTime, 0, 1);
        if (x == 0 || x == 1)
            return x;

        // Newton-Raphson with a bisection fallback.
        double t = x;
        // Starting from t=x, an error under 1e-6 returns at once, while a near-flat slope or eight
        // unconverged steps fall through to bisection.
        for (int i = 0; i < 8; i++)
        {
            double err = Curve(_x1, _x2, t) - x;
            double d = Slope(_x1, _x2, t);
            if (Math.Abs(err) < 1e-6)
                return Curve(_y1, _y2, t);
            if (Math.Abs(d) < 1e-6)
                break;
            t -= err / d;
        }

        double lo = 0, hi = 1;
        t = x;
        // Bisection relies on x rising with t, which holds while x1 and x2 lie in [0,1].
        for (int i = 0; i < 30; i++)
        {
            double c = Curve(_x1, _x2, t);
            if (Math.Abs(c - x) < 1e-6)
                break;
            if (c < x)
                lo = t;
            else
                hi = t;
            t = (lo + hi) / 2;
        }

        return Curve(_y1, _y2, t);
    }
}
