using System;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;

namespace Solbevan;

/// <summary>
/// Framework members that .NET Framework 4.8 lacks or hides from its reference assemblies.
/// </summary>
internal static class Compat
{
    public static double Clamp(double value, double min, double max) =>
        value < min ? min : value > max ? max : value;

    /// <summary>
    /// Marks the element as a level-2 heading for screen readers. AutomationProperties.HeadingLevel
    /// arrived in a 4.8 update that the reference assemblies don't describe, so it is looked up at
    /// run time; a framework without it leaves the element as it is.
    /// </summary>
    public static void SetHeadingLevel2(DependencyObject element)
    {
        if (HeadingLevel is not { } property || HeadingLevelType is not { } type)
            return;
        element.SetValue(property, Enum.Parse(type, "Level2"));
    }

    private static readonly DependencyProperty? HeadingLevel =
        typeof(AutomationProperties).GetField("HeadingLevelProperty", BindingFlags.Public | BindingFlags.Static)
            ?.GetValue(null) as DependencyProperty;

    private static readonly Type? HeadingLevelType =
        typeof(AutomationProperties).Assembly.GetType("System.Windows.Automation.AutomationHeadingLevel");
}

/// <summary>
/// The string overloads that .NET Framework 4.8 lacks.
/// </summary>
internal static class StringCompat
{
    public static bool Contains(string text, string value, StringComparison comparison) =>
        text.IndexOf(value, comparison) >= 0;

    public static bool Contains(string text, char value) => text.IndexOf(value) >= 0;
}
