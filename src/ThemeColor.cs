using System;
using System.Windows.Media;

namespace Solbevan;

/// <summary>Turns an accent setting into the colour the palette paints with.</summary>
internal static class ThemeColor
{
    /// <summary>
    /// "theme" (what the setup passes) is the scheme's own accent; anything else is read as a
    /// colour such as "#RRGGBB", and one that does not parse falls back to the scheme's own.
    /// </summary>
    public static Color Resolve(string accent, bool dark, UiThemeKind theme)
    {
        Color own = theme == UiThemeKind.Classic
            ? SettingsDesign.ClassicAccent(dark)
            : SettingsDesign.Media(UiPalette.Warm(dark).Accent);
        if (string.IsNullOrEmpty(accent) || accent == "theme")
            return own;
        try
        {
            return (Color)ColorConverter.ConvertFromString(accent);
        }
        catch (FormatException)
        {
            return own;
        }
    }
}
