using Microsoft.Win32;

namespace Solbevan;

/// <summary>What Windows says about the app colour mode.</summary>
internal static class IconFactory
{
    /// <summary>
    /// True when Windows is set to dark apps (AppsUseLightTheme = 0). Read on each access, so a
    /// change in Settings shows at the next theme refresh; a missing value reads as light.
    /// </summary>
    public static bool AppsDark
    {
        get
        {
            using RegistryKey key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            return key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
    }
}
