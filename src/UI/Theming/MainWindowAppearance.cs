/*
 * Applies user appearance options to the window's root grid, background image and frame border.
 * The background mode picks an image brush, transparency, the classic canvas or a parsed colour.
 * The border style controls visibility, an optional glow shadow and an optional inner second
 * border. Colour strings that fail to parse fall back to fixed defaults.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace PoE2Tool.UI.Theming;

public sealed record MainWindowAppearanceOptions(
    string BackgroundMode,
    string BackgroundColor,
    string BorderStyle,
    string BorderColor,
    double Thickness,
    double Radius,
    double Glow);

public static class MainWindowAppearance
{
    public static void Apply(
        Grid root,
        Image image,
        Border border,
        MainWindowAppearanceOptions options,
        bool classic,
        ImageSource? artwork)
    {
        foreach (var element in new FrameworkElement[] { root, image, border })
            ApplicationThemeService.SetPreserveAppearance(element, true);
        var mode = options.BackgroundMode.Trim().ToLowerInvariant();
        var brush = mode == "image" && artwork != null
            ? new ImageBrush(artwork) { Stretch = Stretch.UniformToFill }
            : null;
        brush?.Freeze();

        // The choice runs in order: an image brush, then the transparent modes, then the classic
        // canvas for "default" or "image", then a parsed colour. So "image" mode with no artwork
        // outside classic falls through to the colour.
        root.Background = brush ?? (mode is "transparent" or "blacktransparent"
            ? Brushes.Transparent
            : classic && mode is "default" or "image"
                ? SiteSurface.Canvas
                : new SolidColorBrush(ParseColor(options.BackgroundColor, Color.FromRgb(5, 3, 2))));
        // The Image element shows the artwork only when the root brush is not already painting it,
        // and it is collapsed when it has no source.
        image.Source = brush == null ? artwork : null;
        image.Visibility = image.Source == null ? Visibility.Collapsed : Visibility.Visible;
        image.Stretch = Stretch.UniformToFill;

        // A null border style is treated as "none".
        var style = (options.BorderStyle ?? "none").Trim().ToLowerInvariant();
        var thickness = Math.Clamp(options.Thickness, 0, 12);
        var radius = Math.Clamp(options.Radius, 0, 40);
        var glow = Math.Clamp(options.Glow, 0, 40);
        var color = ParseColor(options.BorderColor, Color.FromRgb(212, 168, 79));
        var brushStroke = new SolidColorBrush(color);
        brushStroke.Freeze();
        border.Background = Brushes.Transparent;
        border.CornerRadius = new CornerRadius(radius);
        // The border is shown only when a style is set and the thickness clamped to the range 0 to
        // 12 is non-zero.
        border.Visibility = style != "none" && thickness != 0 ? Visibility.Visible : Visibility.Collapsed;
        border.BorderBrush = style == "none" ? null : brushStroke;
        border.BorderThickness = new Thickness(style == "none" ? 0 : thickness);
        // The blur is 1.8 times the glow with a minimum of 4: a glow of 10 gives 18, and a glow of
        // 0 gives 4.
        border.Effect = style == "glow"
            ? new DropShadowEffect { Color = color, BlurRadius = Math.Max(4, glow * 1.8), ShadowDepth = 0, Opacity = 1, RenderingBias = RenderingBias.Quality }
            : null;
        // An existing inner Border is reused; otherwise any other child is replaced by a new one.
        if (border.Child is not Border inner)
        {
            border.Child = inner = new Border { IsHitTestVisible = false };
        }
        ApplicationThemeService.SetPreserveAppearance(inner, true);
        inner.Visibility = style == "double" ? Visibility.Visible : Visibility.Collapsed;
        // The inner ring sits 2 pixels inside the stroke, with a margin of at least 3. Its radius
        // is 4 smaller, and never below 0.
        inner.Margin = new Thickness(Math.Max(3, thickness + 2));
        inner.BorderBrush = brushStroke;
        inner.BorderThickness = new Thickness(Math.Max(1, thickness));
        inner.CornerRadius = new CornerRadius(Math.Max(0, radius - 4));
    }

    private static Color ParseColor(string value, Color fallback)
    {
        // Any exception from the conversion makes the method return the fallback colour.
        try { return (Color)ColorConverter.ConvertFromString(value ?? ""); }
        catch { return fallback; }
    }
}
