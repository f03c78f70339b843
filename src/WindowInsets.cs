using System;
using System.Collections.Concurrent;
using System.Drawing;

namespace Solbevan;

/// <summary>
/// Pixel amounts to leave out of a window's maximised area.
///
/// A window that paints a margin around its own card would otherwise be maximised with
/// that margin included. Entries are keyed by window handle and should be removed when
/// the window closes, so a reused handle is not affected.
/// </summary>
internal static class WindowInsets
{
    /// <summary>
    /// Concurrent, so Set, Remove and Apply can run from different threads.
    /// </summary>
    private static readonly ConcurrentDictionary<IntPtr, (int Left, int Top, int Right, int Bottom)> Insets = new();

    public static void Set(IntPtr window, int left, int top, int right, int bottom) =>
        Insets[window] = (left, top, right, bottom);

    public static void Remove(IntPtr window) => Insets.TryRemove(window, out _);

    /// <summary>Shrinks the rectangle by the insets registered for the window, if any.</summary>
    public static void Apply(IntPtr window, ref Rectangle rect)
    {
        // A window with no entry keeps its rectangle unchanged.
        if (!Insets.TryGetValue(window, out var i))
            return;

        // No check keeps the result non-empty; insets larger than the rectangle give negative
        // width or height.
        rect = Rectangle.FromLTRB(rect.Left + i.Left, rect.Top + i.Top,
                                  rect.Right - i.Right, rect.Bottom - i.Bottom);
    }
}
