using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Solbevan;

/// <summary>
/// The settings design: its style dictionary (SettingsDesign.xaml), the palette behind the Sd.*
/// brushes, fonts, icon geometry and the fit of the 1440x900 card on the screen.
/// </summary>
internal static class SettingsDesign
{
    /// <summary>Loaded once; the window merges it into its resources.</summary>
    public static ResourceDictionary Styles { get; } = new()
    {
        Source = new Uri("/SolbevanSetup;component/SettingsDesign.xaml", UriKind.Relative)
    };

    /// <summary>Brand fonts are not shipped, so the families fall back to what Windows has.</summary>
    private static readonly FontFamily Ui = new("Segoe UI Variable Text, Segoe UI, Microsoft YaHei UI");

    public static FontFamily UiFont() => Ui;

    public static FontFamily Poppins { get; } = new("Poppins, Segoe UI");

    /// <summary>
    /// How far the card's shadow reaches around the 1440x900 card, in design pixels; it falls
    /// further below the card than above it.
    /// </summary>
    public static Thickness ShadowBand { get; } = new(40, 40, 40, 56);

    // Icons are redrawn often with the same path data, so each is parsed once. UI thread only.
    private static readonly Dictionary<string, Geometry> Geometries = new();

    public static Geometry GeometryOf(string data)
    {
        if (!Geometries.TryGetValue(data, out Geometry geometry))
        {
            geometry = Geometry.Parse(data);
            geometry.Freeze();
            Geometries[data] = geometry;
        }
        return geometry;
    }

    /// <summary>
    /// The largest scale up to 1 at which the design plus margin (both in design pixels) fits the
    /// work area. The window itself is not consulted: it opens centred on the screen whose work
    /// area SystemParameters reports.
    /// </summary>
    public static double FitScale(Window window, double width, double height, Thickness margin)
    {
        Rect area = SystemParameters.WorkArea;
        double scale = Math.Min(area.Width / (width + margin.Left + margin.Right),
                                area.Height / (height + margin.Top + margin.Bottom));
        return Math.Min(1, scale);
    }

    /// <summary>The Classic scheme's own accent, which ThemeColor uses for "theme".</summary>
    internal static Color ClassicAccent(bool dark) => dark ? Hex(0x60CDFF) : Hex(0x005FB8);

    internal static Color Media(System.Drawing.Color color) => Color.FromArgb(color.A, color.R, color.G, color.B);

    /// <summary>
    /// Puts the palette's brushes (frozen), the shadow opacity and the brand image into
    /// <paramref name="resources"/>. High contrast takes the system colours, whatever the theme.
    /// </summary>
    public static void ApplyPalette(ResourceDictionary resources, bool dark, bool highContrast, Color accent, UiThemeKind theme)
    {
        Shades s = highContrast ? Contrast() : theme == UiThemeKind.Classic ? Classic(dark) : Warm(dark);
        Color fill = highContrast ? SystemColors.HighlightColor : accent;
        Color onFill = highContrast ? SystemColors.HighlightTextColor : Readable(fill, s.DarkText);

        void Set(string key, Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            resources[key] = brush;
        }

        Set("Sd.Surface", s.Surface);
        Set("Sd.Sidebar", s.Sidebar);
        Set("Sd.Text", s.Text);
        Set("Sd.Body", s.Body);
        Set("Sd.Desc", s.Desc);
        Set("Sd.Muted", s.Muted);
        Set("Sd.Secondary", s.Secondary);
        Set("Sd.Tertiary", s.Tertiary);
        Set("Sd.Divider", s.Divider);
        Set("Sd.ControlBorder", s.ControlBorder);
        Set("Sd.BadgeBorder", s.BadgeBorder);
        Set("Sd.Icon", s.Icon);
        Set("Sd.RadioOff", s.RadioOff);
        Set("Sd.NavNum", s.NavNum);
        Set("Sd.Accent", fill);
        Set("Sd.PrimaryText", onFill);
        Set("Sd.Critical", s.Critical);
        Set("Sd.Caution", s.Caution);
        Set("Sd.CautionFill", s.CautionFill);
        resources["Sd.ShadowOpacity"] = s.ShadowOpacity;
        resources[BrandArt.Key("titlebar")] = BlankArt;
    }

    /// <summary>
    /// Stand-in for the brand artwork, which is not part of this project: a transparent pixel, so
    /// the image keeps its place and shows nothing.
    /// </summary>
    private static readonly ImageSource BlankArt = NewBlankArt();

    private static ImageSource NewBlankArt()
    {
        var pixel = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
        pixel.Freeze();
        return pixel;
    }

    private static Shades Warm(bool dark)
    {
        WarmColors w = UiPalette.Warm(dark);
        return new Shades(
            Surface: Media(w.Paper), Sidebar: Media(w.Sand), Text: Media(w.Heading), Body: Media(w.Body),
            Desc: Media(w.Muted), Muted: Media(w.Muted), Secondary: Media(w.Muted), Tertiary: Media(w.Muted),
            Divider: Media(w.Line), ControlBorder: Media(w.Edge), BadgeBorder: Media(w.Line), Icon: Media(w.Body),
            RadioOff: Media(w.Faint), NavNum: Media(w.Faint), DarkText: Media(w.OnAccentText),
            Critical: Critical(dark), Caution: Caution(dark), CautionFill: Media(w.Lift),
            ShadowOpacity: dark ? .4 : .16);
    }

    private static Shades Classic(bool dark) => dark
        ? new Shades(
            Surface: Hex(0x202020), Sidebar: Hex(0x2B2B2B), Text: Hex(0xF5F5F5), Body: Hex(0xD4D4D4),
            Desc: Hex(0xA8A8A8), Muted: Hex(0xA8A8A8), Secondary: Hex(0xA8A8A8), Tertiary: Hex(0xA8A8A8),
            Divider: Hex(0x3A3A3A), ControlBorder: Hex(0x555555), BadgeBorder: Hex(0x3A3A3A), Icon: Hex(0xD4D4D4),
            RadioOff: Hex(0x6E6E6E), NavNum: Hex(0x6E6E6E), DarkText: Hex(0x1B1B1B),
            Critical: Critical(true), Caution: Caution(true), CautionFill: Hex(0x433519),
            ShadowOpacity: .4)
        : new Shades(
            Surface: Hex(0xFFFFFF), Sidebar: Hex(0xF3F3F3), Text: Hex(0x1B1B1B), Body: Hex(0x3B3B3B),
            Desc: Hex(0x5E5E5E), Muted: Hex(0x5E5E5E), Secondary: Hex(0x5E5E5E), Tertiary: Hex(0x5E5E5E),
            Divider: Hex(0xE5E5E5), ControlBorder: Hex(0xCCCCCC), BadgeBorder: Hex(0xE5E5E5), Icon: Hex(0x3B3B3B),
            RadioOff: Hex(0x9E9E9E), NavNum: Hex(0x9E9E9E), DarkText: Hex(0x1B1B1B),
            Critical: Critical(false), Caution: Caution(false), CautionFill: Hex(0xFFF4CE),
            ShadowOpacity: .16);

    // High contrast: every line and text in the window text colour, so nothing falls below the
    // contrast the user chose; notes and cards get outlines from their callers instead of fills.
    private static Shades Contrast()
    {
        Color window = SystemColors.WindowColor, text = SystemColors.WindowTextColor;
        return new Shades(
            Surface: window, Sidebar: window, Text: text, Body: text,
            Desc: text, Muted: text, Secondary: text, Tertiary: text,
            Divider: text, ControlBorder: text, BadgeBorder: text, Icon: text,
            RadioOff: text, NavNum: text, DarkText: text,
            Critical: text, Caution: text, CautionFill: window,
            ShadowOpacity: 0);
    }

    private static Color Critical(bool dark) => dark ? Hex(0xFF99A4) : Hex(0xC42B1C);

    private static Color Caution(bool dark) => dark ? Hex(0xFCE100) : Hex(0x9D5D00);

    /// <summary>White or the scheme's dark text, whichever contrasts more with the accent.</summary>
    private static Color Readable(Color accent, Color darkText)
    {
        double fill = Luminance(accent) + 0.05;
        double darkContrast = fill / (Luminance(darkText) + 0.05);
        double whiteContrast = 1.05 / fill;
        return darkContrast > whiteContrast ? darkText : Colors.White;
    }

    // Relative luminance as WCAG defines it.
    private static double Luminance(Color c)
    {
        static double Channel(byte value)
        {
            double v = value / 255.0;
            return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
    }

    private static Color Hex(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    private sealed record Shades(
        Color Surface, Color Sidebar, Color Text, Color Body,
        Color Desc, Color Muted, Color Secondary, Color Tertiary,
        Color Divider, Color ControlBorder, Color BadgeBorder, Color Icon,
        Color RadioOff, Color NavNum, Color DarkText,
        Color Critical, Color Caution, Color CautionFill,
        double ShadowOpacity);
}
