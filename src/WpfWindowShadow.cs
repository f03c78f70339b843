using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Solbevan.Setup;
using Size = System.Drawing.Size;

namespace Solbevan;

/// <summary>
/// Attaches a borderless WPF window to a separate external
/// <see cref="FrameShadow"/> following the window: shrinking the region to the card's rounded
/// shape as expected, and keeping the shadow outside the shaped window by placing the layered
/// strips from its message hook at its exact frame.
/// </summary>
internal sealed class WpfWindowShadow : IDisposable
{
    private const int WmSize = 0x0005;

    private const int WmWindowPosChanged = 0x0047;

    private const int SizeMinimized = 1;

    private const uint SwpNoMove = 0x0002;

    private readonly Window _window;

    private readonly Func<Size, FrameShadowLook> _look;

    private readonly FrameShadow _shadow = new();

    private HwndSource? _source;

    private IntPtr _hwnd;

    private Size _regionSize;

    /// <summary>
    /// The window radius the region was last built for, apart from the window size, so that
    /// switching to a look with a different radius rebuilds the region instead of leaving a
    /// corner the host has left sharp-edged against the smaller region.
    /// </summary>
    private int _regionRadius = -1;

    private bool _disposed;

    private bool _following;

    public WpfWindowShadow(Window window, Func<Size, FrameShadowLook> look)
    {
        _window = window;
        _look = look;
        // The window handle may be created after construction, so attaching waits for
        // SourceInitialized.
        window.SourceInitialized += (_, _) => Attach();
        window.LocationChanged += (_, _) => Follow();
        window.SizeChanged += (_, _) => Update();
        window.StateChanged += (_, _) => { Update(); };
        window.IsVisibleChanged += (_, _) => Follow();
        window.Activated += (_, _) => Follow();
        // The update is queued at Loaded priority, so Shape reads the bounds after the DPI change
        // has been processed.
        window.DpiChanged += (_, _) => window.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded, new Action(Update));
        window.Closed += (_, _) => Dispose();
        // If the handle already exists, SourceInitialized has already fired, so attach now.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
            Attach();
    }

    private void Attach()
    {
        // A nonzero _hwnd marks the window as attached, so the hook is added only once.
        if (_disposed || _hwnd != IntPtr.Zero)
            return;
        _hwnd = new WindowInteropHelper(_window).Handle;
        if (_hwnd == IntPtr.Zero)
            return;
        _source = HwndSource.FromHwnd(_hwnd);
        _source?.AddHook(Hook);
        Update();
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        switch (msg)
        {
            // Minimizing is skipped. Shape and Follow both treat an iconic window as having
            // nothing to draw.
            case WmSize when wParam != (IntPtr)SizeMinimized:
                Update();
                break;
            case WmWindowPosChanged when lParam != IntPtr.Zero:
                var pos = Marshal.PtrToStructure<Pos>(lParam);
                // The shadow only moves when the frame actually moved, meaning SWP_NOMOVE is
                // absent from the WINDOWPOS flags.
                if ((pos.Flags & SwpNoMove) == 0)
                    Follow();
                break;
        }
        // Returning zero without setting handled leaves every message to WPF's normal processing.
        return IntPtr.Zero;
    }

    /// <summary>
    /// The card's look changed while its size did not, which the region skips because it is still
    /// the right shape, so the old shadow would be laid back over the new one as a stale ring.
    /// The next update then draws it fresh, for the new palette, at the same bounds.
    /// </summary>
    public void Refresh()
    {
        if (_disposed)
            return;
        _shadow.Invalidate();
        // A radius of -1 matches no real radius, so the next Shape rebuilds the region even at the
        // same size.
        _regionRadius = -1;
        Update();
    }

    private void Update()
    {
        Shape();
        Follow();
    }

    private bool Bounds(out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        if (_hwnd == IntPtr.Zero || !GetWindowRect(_hwnd, out var rect))
            return false;
        bounds = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);
        // A zero-width or zero-height rectangle counts as no bounds, so nothing is shaped or
        // shown.
        return bounds.Width > 0 && bounds.Height > 0;
    }

    // Shrinks the shaped surface to the card's rounded shape, using the radius the shadow is
    // drawn at for that size, so the two share one edge.
    private void Shape()
    {
        if (_disposed || IsIconic(_hwnd) || !Bounds(out var bounds))
            return;
        var look = _look(bounds.Size);
        var radius = look.Radius;
        // When the size and radius are unchanged, the current region already fits.
        if (bounds.Size == _regionSize && radius == _regionRadius)
            return;

        var region = IntPtr.Zero;
        try
        {
            // The shape is inset 0.6 on each side, and the radius is reduced by the same amount so
            // the corners stay concentric. For 400x300 with radius 8, this gives 0.6, 0.6,
            // 398.8x298.8 at 7.4.
            using var path = CardTheme.Rounded(
                new RectangleF(0.6f, 0.6f, bounds.Width - 1.2f, bounds.Height - 1.2f),
                radius - 0.6f);
            using var r = new Region(path);
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            region = r.GetHrgn(graphics);
        }
        catch (Exception error) when (error is ArgumentException or ExternalException
            or OutOfMemoryException)
        {
            SetupLog.Write("ui", $"Settings window shape unavailable: {error.GetType().Name}");
            return;
        }
        // After a successful SetWindowRgn the system owns the region. Only a failed call leaves it
        // for us to delete.
        if (SetWindowRgn(_hwnd, region, true) == 0)
        {
            DeleteObject(region);
            return;
        }
        // The cache is recorded only after success, so a failed attempt is retried on the next
        // Update.
        _regionSize = bounds.Size;
        _regionRadius = radius;
    }

    // Keeps the external shadow at the window's current frame, or conceals it when the window is
    // not in its normal state or hidden, so a minimized or hidden window leaves nothing behind.
    private void Follow()
    {
        // A call that arrives while another Follow is running returns at once. The finally block
        // clears the flag even if placing the shadow throws.
        if (_disposed || _hwnd == IntPtr.Zero || _following)
            return;
        _following = true;
        try
        {
            if (!_window.IsVisible || _window.WindowState != WindowState.Normal
                || IsIconic(_hwnd) || !Bounds(out var bounds))
                _shadow.Conceal();
            else
                _shadow.Follow(bounds, _hwnd, _look(bounds.Size));
        }
        finally
        {
            _following = false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // The flag is set first, so the Closed handler and an explicit Dispose release the hook
        // and the shadow only once.
        _disposed = true;
        _source?.RemoveHook(Hook);
        _source = null;
        _shadow.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    /// <summary>
    /// The field order matches the Win32 WINDOWPOS layout that the hook reads from lParam.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Pos
    {
        public IntPtr Hwnd, InsertAfter;
        public int X, Y, Cx, Cy;
        public uint Flags;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetWindowRect(IntPtr hwnd, out Rect rect);

    [DllImport("user32.dll")]
    private static extern bool IsIconic(IntPtr hwnd);

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hwnd, IntPtr region, bool redraw);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);
}
