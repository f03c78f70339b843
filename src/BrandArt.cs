namespace Solbevan;

/// <summary>
/// Resource keys of the brand images. The artwork itself is not part of this project:
/// SettingsDesign.ApplyPalette puts a blank placeholder under each key it sets.
/// </summary>
internal static class BrandArt
{
    public static string Key(string kind) => "Brand." + kind;
}
