/*
 * Draws a stroked path string defined on a 24-unit grid, scaled to the requested size, in the
 * inherited foreground color with round caps and joins.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Solbevan;

/// A stroked 24px-grid icon, scaled and colored live.
internal sealed class LineIcon : FrameworkElement
{
    /// <summary>
    /// Because the property inherits, the icon takes the text brush of its container, and a change
    /// re-renders it.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(LineIcon), new FrameworkPropertyMetadata(Brushes.Black,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));

    private string _data;
    private double _size;

    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double Stroke { get; set; }

    public LineIcon(string data, double size = 18, double stroke = 0)
    {
        _data = data;
        _size = size;
        // The default stroke grows with size but not below 1.2: size 18 gives 1.35, size 12 gives
        // 1.2.
        Stroke = stroke > 0 ? stroke : Math.Max(1.2, size * 0.075);
        Width = Height = size;
        // Pixel-snapping would round the thin stroke onto whole pixels and make it uneven.
        SnapsToDevicePixels = false;
    }

    /// Setting the path data redraws the icon.
    public string Data
    {
        get => _data;
        set { _data = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (string.IsNullOrEmpty(_data))
            return;

        double scale = _size / 24.0;
        dc.PushTransform(new ScaleTransform(scale, scale));

        // The width is divided by the scale to cancel the transform: size 18 gives scale 0.75, so
        // stroke 1.35 becomes 1.8 grid units and still draws 1.35 wide.
        var pen = new Pen(Foreground, Stroke / scale)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        dc.DrawGeometry(null, pen, SettingsDesign.GeometryOf(_data));

        // Pop removes the scale pushed above.
        dc.Pop();
    }
}
