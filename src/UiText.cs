using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using Solbevan.Setup;

namespace Solbevan;

// Type settings for the installer window: automatic text rendering and
// hinting, ideal formatting at 125% display scale and above and display
// formatting below it, re-evaluated once the window's source is initialized
// and whenever its DPI changes. The window's language follows the current
// culture.
internal static class UiText
{
    // Call from the window constructor.
    public static void Attach(Window window)
    {
        TextOptions.SetTextRenderingMode(window, TextRenderingMode.Auto);

        TextOptions.SetTextHintingMode(window, TextHintingMode.Auto);

        void Format()
        {
            // DpiScaleX is a ratio, not dots per inch, so 1.25 means 125% or 120 DPI.
            double dpi = VisualTreeHelper.GetDpi(window).DpiScaleX;

            TextOptions.SetTextFormattingMode(window, dpi >= 1.25 ? TextFormattingMode.Ideal : TextFormattingMode.Display);
        }

        void Snap(object sender, EventArgs args) => Format();

        // This runs before the window has a source, and SourceInitialized repeats it once the real
        // monitor scale is known.
        Format();

        window.SourceInitialized += Snap;

        window.DpiChanged += (sender, args) => Format();

        void Assign() => window.Language = XmlLanguage.GetLanguage(Strings.Culture.IetfLanguageTag);

        // Carried into the closure rather than stored: this class holds
        // exactly one member.
        Action changed = () =>
        {
            // Strings.Changed may be raised off the UI thread, and setting Language requires the
            // dispatcher.
            if (window.Dispatcher.CheckAccess()) Assign();

            else window.Dispatcher.BeginInvoke((Action)Assign);
        };

        Assign();

        Strings.Changed += changed;

        // Unsubscribes so the static event stops holding a reference to a closed window.
        window.Closed += (sender, args) => Strings.Changed -= changed;
    }
}
