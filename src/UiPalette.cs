using System;
using System.Drawing;
using System.Threading;

namespace Solbevan;

// The installer paints with its own hard-coded colours, so it stood in the
// Default scheme while the editor and Library switched: turning Warm off in
// Settings left this window exactly where it was, and it did not track Windows
// changing between light and dark. A process cannot repaint a form owned by a
// second, already-running process, so the installer reads the same
// `theme = warm|classic` line the app writes instead of importing the running
// app's colours. `warm` is the default: anything other than `classic` reads
// as Warm.
internal static class UiPalette
{
    /// <summary>
    /// These are the exact strings the app writes after `theme =`; Format returns them and Parse
    /// compares against them.
    /// </summary>
    public const string WarmSetting = "warm", ClassicSetting = "classic";

    // Parsed once per Config instance; a newer Config is parsed again.
    static Saved _saved;

    /// <summary>
    /// Trims and ignores case, so " Classic " reads as Classic. Null, empty and unknown values all
    /// read as Warm.
    /// </summary>
    public static UiThemeKind Parse(string setting) =>
        string.Equals(setting?.Trim(), ClassicSetting, StringComparison.OrdinalIgnoreCase)
            ? UiThemeKind.Classic
            : UiThemeKind.Warm;

    public static string Format(UiThemeKind kind) => kind == UiThemeKind.Classic ? ClassicSetting : WarmSetting;

    public static UiThemeKind Current
    {
        get
        {
            Config config = Config.Current;

            Saved saved = Volatile.Read(ref _saved);

            // The check compares references, so only a replaced Config object triggers a new
            // parse. Two threads racing here both parse the same config and either write wins.
            if (saved == null || saved.Config != config)
                Volatile.Write(ref _saved, saved = new Saved(config, Parse(config.Theme)));

            return saved.Kind;
        }
    }

    // The Warm scheme in its light and dark modes.
    public static readonly WarmColors WarmLight = new WarmColors(
        Hex(0xFFFDF8), Hex(0xF0E9DB), Hex(0xEEE6D8), Hex(0xF3EBDE), Hex(0xF8F3E9),
        Hex(0xE9DFCE), Hex(0xDDD2BE), Hex(0xDACFBD), Hex(0x1F1B16), Hex(0x2B2620),
        Hex(0x534A3E), Hex(0x756A5A), Hex(0xADA18C), Hex(0xDB714B), Hex(0xDF7F5D),
        Hex(0xB44A27), Hex(0x1F1B16), Color.White);

    /// <summary>
    /// The fields are in the same positional order as WarmColors. OnAccentGlyph is dark here but
    /// white in the light set.
    /// </summary>
    public static readonly WarmColors WarmDark = new WarmColors(
        Hex(0x221E1A), Hex(0x2C2722), Hex(0x1B1815), Hex(0x3A332B), Hex(0x2E2823),
        Hex(0x3A332B), Hex(0x4D443A), Hex(0x4D443A), Hex(0xF7F1E6), Hex(0xF3EBDD),
        Hex(0xCFC4B3), Hex(0xA39784), Hex(0x74695A), Hex(0xEA7B52), Hex(0xEE8B66),
        Hex(0xEA7B52), Hex(0x221E1A), Hex(0x221E1A));

    public static WarmColors Warm(bool dark) => dark ? WarmDark : WarmLight;

    /// <summary>
    /// Alpha is forced to opaque. For example, 0xDB714B gives R 219, G 113, B 75.
    /// </summary>
    static Color Hex(int rgb) => Color.FromArgb(0xFF, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    sealed record Saved(Config Config, UiThemeKind Kind);
}

internal sealed record WarmColors(
    Color Paper, Color Sand, Color Well, Color Lift, Color Hover,
    Color Line, Color Edge, Color Track, Color Heading, Color Ink,
    Color Body, Color Muted, Color Faint,
    Color Accent, Color AccentHover, Color AccentText,
    Color OnAccentText, Color OnAccentGlyph);
