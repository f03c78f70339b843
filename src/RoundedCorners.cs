using System;

namespace Solbevan;

/// <summary>
/// The four corner radii of a rounded rectangle, made to fit its size.
/// </summary>
internal readonly record struct RoundedCorners(bool Drawable, float TopLeft, float TopRight, float BottomRight, float BottomLeft)
{
    /// <summary>
    /// A rectangle with no width or height is not drawable. A negative radius counts as 0. Where the
    /// two radii on one side add up to more than that side, all four shrink by the one factor that
    /// makes every side fit, so the corners keep their proportions.
    /// </summary>
    public static RoundedCorners For(float width, float height, float tl, float tr, float br, float bl)
    {
        if (!(width > 0 && height > 0))
            return default;
        tl = Math.Max(0, tl); tr = Math.Max(0, tr); br = Math.Max(0, br); bl = Math.Max(0, bl);
        float scale = 1;
        scale = Fit(scale, width, tl + tr);
        scale = Fit(scale, width, bl + br);
        scale = Fit(scale, height, tl + bl);
        scale = Fit(scale, height, tr + br);
        return new RoundedCorners(true, tl * scale, tr * scale, br * scale, bl * scale);
    }

    private static float Fit(float scale, float side, float radii) =>
        radii > side ? Math.Min(scale, side / radii) : scale;
}
