using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace Solbevan;

/// <summary>
/// Shared building blocks for the settings windows: the 1440x900 frame, drag areas, navigation items,
/// page headers, the breadcrumb, the scrolling page column with its fade and cover, the footer and the
/// page-in animation.
/// </summary>
internal static class SettingsChrome
{
    private const double FadeH = 70;
    private const double BarW = 14;

    /// <summary>Text block of the shared design: resource-bound foreground, wrapping or single-line with an
    /// ellipsis; a positive line height is applied as a block line height.</summary>
    public static WpfTextBlock Text(
        double size,
        string brush = "Sd.Text",
        FontWeight? weight = null,
        double lineHeight = 0,
        bool wrap = true)
    {
        var text = new WpfTextBlock
        {
            FontSize = size,
            FontWeight = weight ?? FontWeights.Normal,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
            TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis,
        };

        // A line height of zero or less keeps the default line spacing.
        if (lineHeight > 0)
        {
            text.LineHeight = lineHeight;
            text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        }

        // A resource reference, not a fixed brush, so the text follows palette changes made by
        // ApplyTheme.
        text.SetResourceReference(WpfTextBlock.ForegroundProperty, brush);
        return text;
    }

    /// <summary>A style from the settings design's shared style dictionary.</summary>
    public static Style S(string key) => (Style)SettingsDesign.Styles[key]!;

    /// <summary>Applies the settings UI font to the element tree and to tooltips and context menus.</summary>
    public static void UseFont(FrameworkElement root, ResourceDictionary resources)
    {
        var font = SettingsDesign.UiFont();
        TextElement.SetFontFamily(root, font);

        // Popups live in their own windows and do not inherit the window's font: they get a per-type style
        // over the design's, so the rest stays as it was.
        foreach (var type in new[] { typeof(ToolTip), typeof(ContextMenu) })
        {
            // When the design has no style for the type, BasedOn stays null and only the font is
            // set.
            var styled = new Style(type, SettingsDesign.Styles.Contains(type) ? (Style)SettingsDesign.Styles[type]! : null);
            styled.Setters.Add(new Setter(Control.FontFamilyProperty, font));
            // The style is keyed by the type, so it acts as the implicit style for every tooltip
            // or context menu under these resources.
            resources[type] = styled;
        }
    }

    /// <summary>Brand artwork image for <paramref name="kind"/>, resource-bound and kept left-to-right.</summary>
    public static Image BrandImage(string kind, double height)
    {
        var image = new Image
        {
            Height = height,
            Stretch = Stretch.Uniform,
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // Resource reference, so the art follows theme switches.
        image.SetResourceReference(Image.SourceProperty, BrandArt.Key(kind));
        return image;
    }

    /// <summary>1px divider line in the divider brush.</summary>
    public static Border Divider()
    {
        var rule = new Border { Height = 1, SnapsToDevicePixels = true };
        rule.SetResourceReference(Border.BackgroundProperty, "Sd.Divider");
        return rule;
    }

    /// <summary>Builds the 1440x900 settings frame: a rounded background border under the clipped surface
    /// canvas, both inside a grid that the outer root hosts.</summary>
    public static Frame NewFrame()
    {
        var rounded = new Grid();

        var shadow = new Border { CornerRadius = new(36), Width = 1440, Height = 900 };
        shadow.SetResourceReference(Border.BackgroundProperty, "Sd.Surface");
        rounded.Children.Add(shadow);

        // Surface canvas, clipped to its bounds.
        var surface = new Canvas { Width = 1440, Height = 900, ClipToBounds = true };
        surface.SetResourceReference(Panel.BackgroundProperty, "Sd.Surface");
        rounded.Children.Add(surface);

        return new(new() { Children = { rounded } }, rounded, shadow, surface);
    }

    /// <summary>Places <paramref name="element"/> in the surface at a left/top position (adopting it if not already a child).</summary>
    public static T Place<T>(Canvas surface, T element, double x, double y) where T : UIElement
    {
        Canvas.SetLeft(element, x);
        Canvas.SetTop(element, y);
        if (!surface.Children.Contains(element))
        {
            surface.Children.Add(element);
        }
        return element;
    }

    /// <summary>Drag areas over the nav rail and the page header.</summary>
    public static void DragAreas(Canvas surface, MouseButtonEventHandler drag)
    {
        var railDrag = new Border { Width = 290, Height = 872, Background = Brushes.Transparent };
        railDrag.MouseLeftButtonDown += drag;
        // The drag border goes in at index 1, above the first child and beneath every child added
        // later, so controls on the rail still receive clicks first.
        surface.Children.Insert(1, railDrag);
        // The rail drag area starts at (14, 14) and is 872 tall. It ends at 886, leaving 14px at
        // the bottom of the 900px frame.
        Canvas.SetLeft(railDrag, BarW);
        Canvas.SetTop(railDrag, BarW);
        var barDrag = new Border { Width = 1136, Height = 96, Background = Brushes.Transparent };
        barDrag.MouseLeftButtonDown += drag;
        // 304 + 1136 = 1440, so the header drag area reaches the right edge. Its 96px height ends
        // where the page host begins.
        Place(surface, barDrag, 304, 0);
    }

    /// <summary>Scales the 1440x900 design to fit the screen and sizes the window to match.</summary>
    public static void FitToScreen(Window window, Grid scaler)
    {
        double width = 1440, height = 900;
        double scale = SettingsDesign.FitScale(window, width, height, new Thickness(0));
        // At a scale of exactly 1 the identity transform is used, so layout does not go through a
        // scale step.
        scaler.LayoutTransform = scale != 1 ? new ScaleTransform(scale, scale) : Transform.Identity;
        window.Width = width * scale;
        window.Height = height * scale;
    }

    /// <summary>
    /// Re-applies the settings palette to the resources, gives the frame border an outline in high contrast
    /// and repaints the sidebar shape with the new brushes.
    /// </summary>
    public static void ApplyTheme(ResourceDictionary resources, Color accent, UiThemeKind theme,
        Border shadow, SidebarShape sidebar)
    {
        bool high = SystemParameters.HighContrast;
        SettingsDesign.ApplyPalette(resources, IconFactory.AppsDark, high, accent, theme);

        // Either target may be null, and each is then skipped.
        if (shadow is not null)
        {
            shadow.BorderThickness = new(high ? 1 : 0);
            // The outline is only visible when the thickness is 1, which happens in high contrast.
            shadow.SetResourceReference(Border.BorderBrushProperty, "Sd.Text");
        }

        if (sidebar is not null)
        {
            // The sidebar gets the brush objects themselves, so it needs an explicit repaint after
            // every palette change.
            sidebar.Card = (Brush)resources["Sd.Sidebar"];
            sidebar.Surface = (Brush)resources["Sd.Surface"];
            sidebar.InvalidateVisual(); // repaint with the new brushes
        }
    }

    /// <summary>Frame shadow look scaled from the 1440-wide design to <paramref name="size"/>; in high contrast
    /// there is no shadow and the frame gets a text-colored outline.</summary>
    public static FrameShadowLook ShadowLook(ResourceDictionary resources, System.Drawing.Size size)
    {
        static System.Drawing.Color Gdi(object? brush, System.Drawing.Color fallback) => brush is SolidColorBrush solid
            ? System.Drawing.Color.FromArgb(solid.Color.A, solid.Color.R, solid.Color.G, solid.Color.B)
            : fallback;

        // k converts design pixels to target pixels. A 720-wide size gives k = 0.5, so the 36px
        // corner becomes 18.
        double k = size.Width / 1440d;
        int Px(double v) => (int)Math.Round(v * k);
        // The 0.16 fallback applies when the resource is missing or is not a double. In high
        // contrast the opacity is always 0.
        double op = SystemParameters.HighContrast ? 0 : resources["Sd.ShadowOpacity"] as double? ?? .16;
        var band = SettingsDesign.ShadowBand;
        // In high contrast the outline is at least 1px wide, even when k is below 1.
        return new(Px(band.Left), Px(band.Top), Px(band.Right), Px(band.Bottom), Px(36), Gdi(resources["Sd.Surface"], System.Drawing.Color.White), SystemParameters.HighContrast ? Gdi(resources["Sd.Text"], System.Drawing.Color.Black) : System.Drawing.Color.Empty, SystemParameters.HighContrast ? (float)Math.Max(1, k) : 0f, false, IconFactory.AppsDark, (float)(36 * k), (float)(9 * k), (float)op);
    }

    /// <summary>Top of the nav item at <paramref name="index"/>.</summary>
    public static double NavTop(int index) => 154 + 64 * index;

    /// <returns>The nav item radio button with its icon, label and optional number; <paramref name="name"/> is the label.</returns>
    public static RadioButton NavItem(string icon, string? number, string group, out WpfTextBlock name)
    {
        var button = new RadioButton { Style = S("Sd.NavItem"), GroupName = group, Width = 264 };

        var row = new Grid();
        var line = new LineIcon(icon, 18, 1.35) { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, Margin = new(20.5, 0, 0, 0) };
        row.Children.Add(line);

        name = Text(17, lineHeight: 0, wrap: false);
        // Clearing the value also drops the resource reference that Text set, so the label can
        // inherit the state colors of the nav item's style.
        name.ClearValue(TextBlock.ForegroundProperty); // inherits the nav item's foreground
        // The right margin is 48 when a number is shown, which leaves room for the number placed
        // 23px from the right edge.
        name.VerticalAlignment = VerticalAlignment.Center; name.Margin = new(54, 0, number is not null ? 48 : 16, 1);
        row.Children.Add(name);

        if (number is not null)
        {
            var num = Text(11, "Sd.NavNum", wrap: false); num.Text = number; num.FontFamily = SettingsDesign.Poppins;
            num.HorizontalAlignment = HorizontalAlignment.Right; num.VerticalAlignment = VerticalAlignment.Center;
            num.Margin = new(0, 0, 23, 0);
            row.Children.Add(num);
        }

        button.Content = row;
        return button;
    }

    /// <summary>Round icon button in the circle-button style.</summary>
    public static Button WindowButton(string icon) => new() { Style = S("Sd.CircleButton"), Content = new LineIcon(icon, 20, 1.33) };

    /// <summary>Render the breadcrumb into the stack: parts with an action are clickable links.</summary>
    public static void Breadcrumb(StackPanel target, IReadOnlyList<(string Text, Action? Open)> parts)
    {
        target.Children.Clear();

        for (int i = 0; i < parts.Count; i++)
        {
            // Only the last part is drawn in the full text brush. A single part is both first and
            // current, so no separator appears.
            bool current = i == parts.Count - 1;
            if (i > 0)
            {
                var sep = Text(14, "Sd.Tertiary", wrap: false); sep.Text = "/"; sep.Margin = new(9, 0, 9, 0);
                target.Children.Add(sep);
            }

            var label = Text(14, current ? "Sd.Text" : "Sd.Tertiary", wrap: false);
            label.Text = parts[i].Text;
            if (parts[i].Open is { } open)
            {
                label.Cursor = Cursors.Hand;
                // open is a fresh variable on each iteration, so every label calls its own action.
                label.MouseLeftButtonUp += (_, _) => open();
            }

            target.Children.Add(label);
        }
    }

    /// <summary>Page header: bold title, optional 15px subtitle and an optional element at the top right.</summary>
    public static Grid PageHeader(double size, bool subtitle, FrameworkElement? end,
        out WpfTextBlock title, out WpfTextBlock? sub)
    {
        // Titles of 45px and larger get wider spacing here and in the title and subtitle margins.
        var grid = new Grid { Margin = new(0, 0, 0, size >= 45 ? 31.7 : 26) };
        grid.ColumnDefinitions.Add(new());
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        var column = new StackPanel();
        // The line height is the size times 1.34, rounded. A 45px title gets 60.3, which rounds to
        // 60.
        title = Text(size, "Sd.Text", FontWeights.Bold, Math.Round(size * 1.34));
        title.Margin = new(-1.5, size >= 45 ? 16.1 : 13.5, 0, 0);
        column.Children.Add(title);
        sub = null;
        if (subtitle)
        {
            sub = Text(15, "Sd.Desc", lineHeight: 22);
            sub.Margin = new(0, size >= 45 ? 11 : 10, 0, 0);
            column.Children.Add(sub);
        }
        grid.Children.Add(column);

        if (end is not null)
        {
            end.VerticalAlignment = VerticalAlignment.Top;
            end.Margin = new(24, 25, 0, 0);
            Grid.SetColumn(end, 1);
            grid.Children.Add(end);
        }

        return grid;
    }

    /// <summary>The settings page scroll host: vertical scrolling only, in the settings scroll style.</summary>
    public static ScrollViewer PageScroll() => new()
    {
        Style = S("Sd.ScrollViewer"),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        CanContentScroll = false, // pixel scrolling
        PanningMode = PanningMode.VerticalOnly,
        Focusable = false,
    };

    /// <summary>Reads the column overlay pair of a host set up by <seealso cref="PlacePage"/>.</summary>
    private static ColumnOverlays? Overlays(ScrollViewer? scroll) => scroll?.GetValue(OverlaysProperty) as ColumnOverlays;

    /// <summary>A surface-colored veil (the 70px fade and the cover); IsHitTestVisible false keeps input behind it.</summary>
    private static Rectangle Overlay(double width, double height)
    {
        var rect = new Rectangle { Width = width, Height = height, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        rect.SetResourceReference(Shape.FillProperty, "Sd.Surface");
        return rect;
    }

    /// <summary>
    /// Attaching the overlays to the scroll host lets Cover, Uncover, UpdateFade and PlayRise find
    /// them from the host alone. A host not set up by PlacePage makes these calls do nothing.
    /// </summary>
    private static readonly DependencyProperty OverlaysProperty =
        DependencyProperty.RegisterAttached("ColumnOverlays", typeof(ColumnOverlays), typeof(SettingsChrome));

    /// <summary>Frozen fade mask shared by every page host.</summary>
    private static readonly Brush FadeMask = NewFadeMask();

    /// <summary>Vertical mask from transparent at the top to opaque at the bottom.</summary>
    private static Brush NewFadeMask()
    {
        var band = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black,
            new(0, 0), new(0, 1));
        // The brush is frozen because it is one instance shared by every page host.
        band.Freeze();
        return band;
    }

    /// <summary>
    /// Places the 1040x686 page scroll host on the surface together with its bottom fade and its transition
    /// cover, kept under <see cref="OverlaysProperty"/>; the fade follows scrolling and resizing.
    /// </summary>
    public static void PlacePage(Canvas surface, ScrollViewer scroll)
    {
        scroll.Width = 1040;
        scroll.Height = 686;
        Place(surface, scroll, 364, 96);

        var overlays = new ColumnOverlays
        {
            Fade = Overlay(scroll.Width, FadeH),
            Cover = Overlay(scroll.Width - BarW, 686),
        };
        overlays.Fade.OpacityMask = FadeMask;
        Place(surface, overlays.Fade, 364, 712);
        Place(surface, overlays.Cover, 364, 96);
        scroll.SetValue(OverlaysProperty, overlays);
        scroll.ScrollChanged += (_, _) => UpdateFade(scroll);
        // Without the size hook, a page whose content grows without any scrolling would keep a
        // stale fade state.
        scroll.SizeChanged += (_, _) => UpdateFade(scroll); // content arrives after the first layout pass
    }

    /// <summary>Fade visible only while the content hides behind the bottom edge.</summary>
    public static void UpdateFade(ScrollViewer scroll)
    {
        if (Overlays(scroll) is not { } overlays)
        {
            return;
        }

        // A remaining scroll distance of 1px or less counts as the bottom, so fractional offsets
        // left by scaling do not keep the fade showing at the end.
        var wanted = scroll.ScrollableHeight - scroll.VerticalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (overlays.Fade!.Visibility != wanted)
        {
            overlays.Fade.Visibility = wanted;
        }
    }

    /// <summary>Footer status line: 14px muted text, at most two lines, trimmed with an ellipsis.</summary>
    public static WpfTextBlock FooterStatus()
    {
        var status = Text(14, "Sd.Muted", lineHeight: 22, wrap: true);
        // 44 is two lines of the 22px line height, so a third line is cut off and trimmed.
        status.MaxHeight = 44;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
        return status;
    }

    /// <summary>Cancel button in the cancel style; its 16px label follows the button's foreground.</summary>
    public static Button FooterCancel(out WpfTextBlock label)
    {
        var cancel = new Button { Style = S("Sd.CancelButton"), MinWidth = 199, Padding = new(24, 0, 24, 0) };
        label = Text(16);
        // The label is bound to the button's Foreground, so colors set by the cancel style's
        // triggers reach the text.
        label.SetBinding(WpfTextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { Source = cancel });
        cancel.Content = label;
        return cancel;
    }

    /// <summary>Turns <paramref name="button"/> into the primary footer button and returns its 16px label.</summary>
    public static WpfTextBlock FooterPrimary(Button button)
    {
        button.Style = S("Sd.PrimaryButton");
        button.MinWidth = 199.5; button.Margin = new(15, 0, 0, 0); button.Padding = new(24, 0, 24, 0);
        var label = Text(16, "Sd.PrimaryText", wrap: false);
        button.Content = label;
        return label;
    }

    /// <summary>Places the footer divider, the status line with its dot, and the right-aligned action buttons on the surface.</summary>
    public static void PlaceFooter(Canvas surface, WpfTextBlock status, params UIElement[] actions)
    {
        var divider = Divider();
        divider.Width = 1016;
        // The divider sits at y = 782, the bottom edge of the page host.
        Place(surface, divider, 364, 782);

        var footer = new DockPanel { Width = 1016, Height = 56, LastChildFill = true };
        var buttonRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The button row is docked right and added first. LastChildFill then gives the status row
        // all the remaining width.
        DockPanel.SetDock(buttonRow, Dock.Right);
        foreach (var action in actions)
        {
            buttonRow.Children.Add(action);
        }
        footer.Children.Add(buttonRow);

        var statusRow = new DockPanel { VerticalAlignment = VerticalAlignment.Center, LastChildFill = true };
        var dot = new Ellipse { Width = 8, Height = 8, Margin = new(0, 1, 10.5, 0), VerticalAlignment = VerticalAlignment.Center };
        dot.SetResourceReference(Shape.FillProperty, "Sd.Accent");
        DockPanel.SetDock(dot, Dock.Left);
        statusRow.Children.Add(dot);
        status.VerticalAlignment = VerticalAlignment.Center;
        statusRow.Children.Add(status);
        footer.Children.Add(statusRow);

        // The footer runs from 807 to 807 + 56 = 863 inside the 900px frame.
        Place(surface, footer, 364, 807);
    }

    /// <summary>
    /// Shows the cover over the page column at full opacity, cancelling any running fade-out.
    /// </summary>
    public static void Cover(ScrollViewer scroll)
    {
        if (Overlays(scroll) is not { } overlays)
        {
            return;
        }

        overlays.Run++; // invalidates a pending cover fade-out
        overlays.Cover!.BeginAnimation(UIElement.OpacityProperty, null); // remove the running animation so the value below takes effect
        overlays.Cover!.Opacity = 1;
        overlays.Cover.Visibility = Visibility.Visible;
    }

    public static void Uncover(ScrollViewer scroll)
    {
        if (Overlays(scroll) is not { } overlays)
        {
            return;
        }

        overlays.Run++; // invalidates a pending cover fade-out
        overlays.Cover!.BeginAnimation(UIElement.OpacityProperty, null); // remove the running animation so the value below takes effect
        overlays.Cover!.Opacity = 0;
        overlays.Cover.Visibility = Visibility.Collapsed;
    }

    /// <summary>Animates the page shift from 8px to 0 and fades the cover out.</summary>
    public static void PlayRise(ScrollViewer scroll, TranslateTransform shift)
    {
        // The base value is 0 and the animation starts at 8. With FillBehavior.Stop the transform
        // settles at 0 once the animation is removed.
        shift.Y = 0;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var travel = new DoubleAnimation(8, 0, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
        Timeline.SetDesiredFrameRate(travel, 120);

        if (Overlays(scroll) is { } overlays)
        {
            int run = ++overlays.Run; // a fade-out from an earlier rise no longer matches at its guard
            var cover = overlays.Cover!;
            // The base value is set to 0 before animating. Because the animation uses
            // FillBehavior.Stop, the opacity falls back to this value when it ends, and the cover
            // stays invisible.
            cover.Opacity = 0;
            cover.Visibility = Visibility.Visible;
            var hide = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = ease, FillBehavior = FillBehavior.Stop };
            Timeline.SetDesiredFrameRate(hide, 120);
            hide.Completed += (_, _) =>
            {
                // Only the latest Cover, Uncover or PlayRise may collapse the cover. A Completed
                // event from an older fade-out sees a changed Run and leaves the cover as it is.
                if (overlays.Run == run)
                {
                    cover.Visibility = Visibility.Collapsed;
                }
            };
            cover.BeginAnimation(UIElement.OpacityProperty, hide);
        }

        shift.BeginAnimation(TranslateTransform.YProperty, travel);
    }

    /// <summary>
    /// Plays the page-change rise on <paramref name="root"/> when animations are enabled; otherwise clears the
    /// cover and the shift. The rise starts at Loaded priority unless <paramref name="stillCurrent"/> reports
    /// that another page took over in the meantime.
    /// </summary>
    public static void Rise(ScrollViewer scroll, FrameworkElement root, bool animate, Func<bool>? stillCurrent = null)
    {
        // The rise is skipped both when the caller declines and when the system setting for
        // client-area animations is off.
        if (!animate || !SystemParameters.ClientAreaAnimation)
        {
            Uncover(scroll);
            root.RenderTransform = null; // nothing lingers between pages
            return;
        }

        // The shift and the cover are set right away, so the first rendered frame already shows
        // the starting state and not the final layout.
        var shift = new TranslateTransform(0, 8);
        root.RenderTransform = shift;
        Cover(scroll);

        // Loaded priority runs after layout and render setup, so the new content is measured
        // before the rise starts. The stillCurrent check covers a page switch that happens in
        // between.
        root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (stillCurrent is not null && !stillCurrent())
            {
                // Another page took over: drop the cover and the shift.
                Uncover(scroll);
                // No animation was started on this shift yet, so setting the local value is enough
                // to reset it.
                shift.Y = 0;
                return;
            }

            PlayRise(scroll, shift);
        }));
    }

    /// <summary>The settings frame: outer root grid, the grid holding the rounded border and the surface canvas.</summary>
    public sealed record Frame(Grid Scaler, Grid Rounded, Border Shadow, Canvas Surface);

    /// <summary>Cover and fade of one page host, plus the cover fade-out generation.</summary>
    private sealed class ColumnOverlays
    {
        public Rectangle? Cover;

        /// <summary>Bottom color fade over the column: the scrollable-area hint.</summary>
        public Rectangle? Fade;

        public int Run; // cover fade-out generation
    }
}
