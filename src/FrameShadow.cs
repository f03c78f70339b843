using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Solbevan;

/// <summary>
/// How the frame shadow is drawn for one window size, in target pixels. The band is how far the
/// shadow window reaches past the card on each side; <see cref="Radius"/> is the whole-pixel corner
/// the owner's region is cut at, <see cref="CornerRadius"/> the exact one the shadow is drawn at.
/// <see cref="FillSurface"/> paints the card area in <see cref="Surface"/> under the owner instead of
/// leaving it clear. An <see cref="OutlineWidth"/> of 0 means no outline (outside high contrast).
/// </summary>
internal sealed record FrameShadowLook(
    int BandLeft,
    int BandTop,
    int BandRight,
    int BandBottom,
    int Radius,
    Color Surface,
    Color Outline,
    float OutlineWidth,
    bool FillSurface,
    bool Dark,
    float CornerRadius,
    float Blur,
    float Opacity);

/// <summary>
/// A separate layered window just behind a borderless owner that draws the owner's soft shadow
/// (and, in high contrast, its outline) outside the owner's rounded region. It never takes clicks
/// or focus, so the desktop under the shadow stays usable.
/// </summary>
internal sealed class FrameShadow : IDisposable
{
    private const string ClassName = "SolbevanFrameShadow";

    private const int WsExLayered = 0x00080000;
    private const int WsExTransparent = 0x00000020;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const uint WsPopup = 0x80000000;

    private const uint SwpNoSize = 0x0001;
    private const uint SwpNoActivate = 0x0010;
    private const uint SwpShowWindow = 0x0040;
    private const int SwHide = 0;
    private const int UlwAlpha = 0x02;
    private const byte AcSrcOver = 0x00;
    private const byte AcSrcAlpha = 0x01;

    // The most rings the falloff is built from: more add no visible smoothness, only draw time.
    private const int MaxSteps = 32;

    // The class is registered once per process; its window procedure only forwards to
    // DefWindowProc, and the static field keeps the delegate alive as long as the class can call it.
    private static readonly WndProc Proc = DefWindowProc;

    private static bool _registered;

    private IntPtr _hwnd;

    private Size _size;

    private FrameShadowLook? _look;

    private bool _stale = true;

    private bool _disposed;

    /// <summary>
    /// Places the shadow around <paramref name="bounds"/> (screen pixels), just below
    /// <paramref name="owner"/> in z-order, and shows it. The bitmap is redrawn only when its size
    /// or the look changed or after <see cref="Invalidate"/>; a move alone only repositions it.
    /// </summary>
    public void Follow(Rectangle bounds, IntPtr owner, FrameShadowLook look)
    {
        if (_disposed || !Create())
            return;
        var x = bounds.X - look.BandLeft;
        var y = bounds.Y - look.BandTop;
        var size = new Size(bounds.Width + look.BandLeft + look.BandRight,
            bounds.Height + look.BandTop + look.BandBottom);
        if (_stale || size != _size || look != _look)
        {
            // The cache is recorded only after the push succeeded, so a failed one is retried.
            if (Draw(new Point(x, y), size, bounds.Size, look))
            {
                _size = size;
                _look = look;
                _stale = false;
            }
        }
        // Inserting after the owner puts the shadow directly beneath it; no size is passed, as
        // only UpdateLayeredWindow sizes the window together with its content.
        SetWindowPos(_hwnd, owner, x, y, 0, 0, SwpNoSize | SwpNoActivate | SwpShowWindow);
    }

    /// <summary>Hides the shadow but keeps the window, so showing it again needs no re-creation.</summary>
    public void Conceal()
    {
        if (_hwnd != IntPtr.Zero)
            ShowWindow(_hwnd, SwHide);
    }

    /// <summary>The next <see cref="Follow"/> redraws even when size and look are unchanged.</summary>
    public void Invalidate() => _stale = true;

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        if (_hwnd != IntPtr.Zero)
            DestroyWindow(_hwnd);
        _hwnd = IntPtr.Zero;
    }

    // The window is made on first use, so an owner that never shows has no extra window.
    private bool Create()
    {
        if (_hwnd != IntPtr.Zero)
            return true;
        var instance = GetModuleHandle(null);
        if (!_registered)
        {
            var wc = new WndClassEx
            {
                Size = (uint)Marshal.SizeOf<WndClassEx>(),
                Proc = Proc,
                Instance = instance,
                ClassName = ClassName,
            };
            // A failed registration is left to CreateWindowEx, which then fails and is retried on
            // the next Follow.
            _registered = RegisterClassEx(ref wc) != 0;
        }
        // Layered for per-pixel alpha, transparent so clicks fall through to what lies beneath,
        // no-activate and tool window so it never takes focus or shows on the taskbar. It is not
        // owned by the owner: owned windows stay above their owner, and this one must stay below.
        _hwnd = CreateWindowEx(WsExLayered | WsExTransparent | WsExNoActivate | WsExToolWindow,
            ClassName, string.Empty, WsPopup, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        return _hwnd != IntPtr.Zero;
    }

    // Renders the shadow for a card of cardSize inside a window of size and pushes it to the
    // layered window at position.
    private bool Draw(Point position, Size size, Size cardSize, FrameShadowLook look)
    {
        using var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            var card = new RectangleF(look.BandLeft, look.BandTop, cardSize.Width, cardSize.Height);
            Shadow(g, card, look);
            if (look.FillSurface)
            {
                using var path = CardTheme.Rounded(card, look.CornerRadius);
                using var brush = new SolidBrush(look.Surface);
                g.FillPath(brush, path);
            }
            // The owner covers the card up to its edge, so the outline goes just outside it, where
            // it stays visible around the frame.
            if (look.OutlineWidth > 0)
                CardTheme.Outline(g, RectangleF.Inflate(card, look.OutlineWidth, look.OutlineWidth),
                    look.CornerRadius + look.OutlineWidth, look.Outline, look.OutlineWidth);
        }

        var screen = GetDC(IntPtr.Zero);
        var memory = IntPtr.Zero;
        var hbitmap = IntPtr.Zero;
        var old = IntPtr.Zero;
        try
        {
            memory = CreateCompatibleDC(screen);
            // A zero background keeps the alpha channel; the handle holds premultiplied pixels, as
            // AC_SRC_ALPHA expects.
            hbitmap = bitmap.GetHbitmap(Color.FromArgb(0));
            old = SelectObject(memory, hbitmap);
            var dst = new Pt { X = position.X, Y = position.Y };
            var src = new Pt();
            var extent = new Sz { Cx = size.Width, Cy = size.Height };
            var blend = new Blend { Op = AcSrcOver, Flags = 0, Alpha = 255, Format = AcSrcAlpha };
            return UpdateLayeredWindow(_hwnd, screen, ref dst, ref extent, memory, ref src, 0,
                ref blend, UlwAlpha);
        }
        finally
        {
            if (old != IntPtr.Zero)
                SelectObject(memory, old);
            if (hbitmap != IntPtr.Zero)
                DeleteObject(hbitmap);
            if (memory != IntPtr.Zero)
                DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    // Builds the soft falloff from rings reaching from the card to each step of the band. Every
    // ring leaves the card out, so the card area stays clear of shadow that would darken the
    // sliver between the owner's region and the card edge. Each ring's alpha is chosen so the rings
    // stacked over a pixel add up to opacity * exp(-d^2 / 2 blur^2) at distance d from the card.
    private static void Shadow(Graphics g, RectangleF card, FrameShadowLook look)
    {
        var reach = Math.Max(Math.Max(look.BandLeft, look.BandRight), Math.Max(look.BandTop, look.BandBottom));
        if (look.Opacity <= 0 || reach <= 0)
            return;
        var steps = Math.Min(MaxSteps, reach);
        var blur = Math.Max(0.5, look.Blur);
        // A light theme gets a cool slate tint, which reads as shade on light desktops where pure
        // black looks grey and dirty; on dark themes black is the only tint that still darkens.
        var tint = look.Dark ? Color.Black : Color.FromArgb(16, 24, 40);
        using var inner = CardTheme.Rounded(card, look.CornerRadius);
        // Clear fraction of the rings laid so far, from the outside in.
        var clear = 1.0;
        for (var i = steps; i >= 1; i--)
        {
            var t = (float)i / steps;
            var d = t * reach;
            var wanted = 1 - look.Opacity * Math.Exp(-d * d / (2 * blur * blur));
            var alpha = 1 - wanted / clear;
            clear = wanted;
            var a = (int)Math.Round(alpha * 255);
            if (a <= 0)
                continue;
            var outer = RectangleF.FromLTRB(card.Left - look.BandLeft * t, card.Top - look.BandTop * t,
                card.Right + look.BandRight * t, card.Bottom + look.BandBottom * t);
            using var ring = CardTheme.Rounded(outer, look.CornerRadius + d);
            // With the alternate fill mode the card path inside the ring becomes its hole.
            ring.AddPath(inner, false);
            using var brush = new SolidBrush(Color.FromArgb(Math.Min(255, a), tint));
            g.FillPath(brush, ring);
        }
    }

    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size;
        public uint Style;
        public WndProc Proc;
        public int ClassExtra;
        public int WindowExtra;
        public IntPtr Instance;
        public IntPtr Icon;
        public IntPtr Cursor;
        public IntPtr Background;
        public string? MenuName;
        public string ClassName;
        public IntPtr SmallIcon;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Pt
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Sz
    {
        public int Cx, Cy;
    }

    /// <summary>The Win32 BLENDFUNCTION layout: four bytes, no padding.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct Blend
    {
        public byte Op, Flags, Alpha, Format;
    }

    [DllImport("user32.dll", EntryPoint = "DefWindowProcW")]
    private static extern IntPtr DefWindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegisterClassExW")]
    private static extern ushort RegisterClassEx(ref WndClassEx wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "CreateWindowExW")]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
    private static extern IntPtr GetModuleHandle(string? name);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hwnd, int command);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int cx, int cy,
        uint flags);

    [DllImport("user32.dll")]
    private static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dstDc, ref Pt dst, ref Sz size,
        IntPtr srcDc, ref Pt src, int key, ref Blend blend, int flags);

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);
}
