using System;
using System.Windows;

namespace Solbevan;

/// <summary>The guide's check box style (GuideCheck.xaml), keyed Gd.Check.</summary>
internal static class GuideCheck
{
    /// <summary>Loaded once; the window merges it into its resources beside the settings design,
    /// whose Sd.* brushes it uses.</summary>
    public static ResourceDictionary Styles { get; } = new()
    {
        Source = new Uri("/SolbevanSetup;component/GuideCheck.xaml", UriKind.Relative)
    };
}
