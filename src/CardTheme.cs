/*
 * Builds rounded-rectangle paths with independent corner radii and draws inner outlines along
 * them. The four-radius overload adjusts the radii through RoundedCorners, traces the corners
 * clockwise from the top left and closes the figure. The single-radius overload and Outline both
 * build on it.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Drawing2D;

namespace Solbevan;

/// <summary>
/// Shared geometry of the app's rounded surfaces.
/// </summary>
internal static class CardTheme
{
    /// <summary>
    /// Each arc's bounding square has a side of twice the corner radius, so the arc touches both
    /// adjacent edges of r.
    /// </summary>
    public static GraphicsPath Rounded(RectangleF r, float tl, float tr, float br, float bl)
    {
        var path = new GraphicsPath();
        var corners = RoundedCorners.For(r.Width, r.Height, tl, tr, br, bl);
        // When the helper reports the shape as not drawable, the caller gets an empty path rather
        // than an exception.
        if (!corners.Drawable)
            return path;
        (tl, tr, br, bl) = (corners.TopLeft, corners.TopRight, corners.BottomRight, corners.BottomLeft);
        if (tl > 0) path.AddArc(r.X, r.Y, tl * 2, tl * 2, 180, 90);
        else path.AddLine(r.X, r.Y, r.X, r.Y);
        if (tr > 0) path.AddArc(r.Right - tr * 2, r.Y, tr * 2, tr * 2, 270, 90);
        else path.AddLine(r.Right, r.Y, r.Right, r.Y);
        if (br > 0) path.AddArc(r.Right - br * 2, r.Bottom - br * 2, br * 2, br * 2, 0, 90);
        else path.AddLine(r.Right, r.Bottom, r.Right, r.Bottom);
        if (bl > 0) path.AddArc(r.X, r.Bottom - bl * 2, bl * 2, bl * 2, 90, 90);
        else path.AddLine(r.X, r.Bottom, r.X, r.Bottom);
        path.CloseFigure();
        return path;
    }

    public static GraphicsPath Rounded(RectangleF r, float radius) =>
        Rounded(r, radius, radius, radius, radius);

    /// <summary>
    /// Draws a hairline border on the inside edge of a rounded rectangle.
    /// </summary>
    public static void Outline(Graphics g, RectangleF r, float radius, Color color, float width)
    {
        if (r.Width <= 0 || r.Height <= 0)
            return;
        // The rectangle is inset by half the pen width so the centred stroke stays inside r. The
        // radius shrinks by the same amount, never below zero. For example, width 1 and radius 8
        // give an inset of 0.5 and a radius of 7.5.
        using var path = Rounded(RectangleF.Inflate(r, -width / 2, -width / 2), Math.Max(0, radius - width / 2));
        using var pen = new Pen(color, width);
        g.DrawPath(pen, path);
    }
}
