using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Positions window controls in terms of the native frame art, so the legacy
/// presentation is identical at every window size.
/// </summary>
public static class LegacyFrameLayout
{
    /// <summary>
    /// Positions the controls for the current presentation. Only the legacy
    /// presentation moves the top bar; captions use the framed placement only
    /// in the framed legacy presentation.
    /// </summary>
    public static void Apply(Window window, bool framed)
    {
        // Without a top bar or minimize button there is nothing to anchor to, so no layout,
        // caption height included, is changed.
        if (window.FindName("TopBar") is not Grid topBar ||
            window.FindName("MinimizeButton") is not Button min)
            return;

        var panel = min.Parent as StackPanel;

        bool legacy = ApplicationThemeService.Current == ApplicationTheme.Legacy;

        // Legacy uses a taller drag region than classic.
        WindowDragRegion.SetCaptionHeight(window, legacy ? 124 : 64);

        // Any earlier scale transform is cleared so margins below are in unscaled window units.
        if (panel is not null)
            panel.LayoutTransform = Transform.Identity;

        // Where the art actually sits on screen. It is painted with UniformToFill
        // scaling: cover the whole client area, then crop whatever is left
        // over equally from both ends. The chrome below is measured from the
        // art's own edges, so it also holds on a window larger than the
        // source image, which is upscaled with the rest of it.
        double winW = Math.Max(1, window.ActualWidth), winH = Math.Max(1, window.ActualHeight);
        // Fallback when no bitmap is loaded: the art edges are taken as fixed fractions of the
        // window height.
        double artTop = winH * 0.040;
        double artBottom = winH * 0.967;
        if (window.FindName("BackgroundImage") is Image { Source: BitmapSource src })
        {
            // UniformToFill scale: the larger ratio covers both axes. Example: a 1000x800 window
            // over a 2000x1000 image gives fit 0.8, 800x800 scaled height, so cropY is 0.
            double fit = Math.Max(winW / src.PixelWidth, winH / src.PixelHeight);
            double cropY = (src.PixelHeight * fit - winH) / 2;
            // Art edges are fractions of the source height, scaled and shifted up by the crop;
            // with fit 0.8 and cropY 0, artTop is 32.
            artTop = src.PixelHeight * 0.040 * fit - cropY;
            artBottom = src.PixelHeight * 0.967 * fit - cropY;
        }

        // Framed legacy places the controls just below the top edge of the art.
        if (legacy && framed)
        {
            // Controls sit 11 units above the art's top edge, kept between 16 and 64 so extreme
            // crops never push them off screen.
            double controlTop = Math.Clamp(artTop - 11, 16, 64);
            topBar.Margin = new Thickness(0);
            // The bar stays at least 84 tall and always tall enough to contain the buttons at
            // their offset.
            topBar.Height = Math.Max(84, controlTop + min.Height);
            if (panel is not null)
                panel.Margin = new Thickness(0, controlTop, Math.Max(42, winW * 0.055), 0);
        }
        else if (legacy)
        {
            topBar.Margin = new Thickness(60, 24, 60, 0);
            topBar.Height = 64;
            if (panel is not null) panel.Margin = new Thickness(0, 4, 16, 0);
        }

        foreach (var name in new[] { "AppVersionText", "GggDisclaimerText" })
            if (window.FindName(name) is TextBlock text)
            {
                text.Margin = legacy && framed
                    ? new Thickness(Math.Max(88, winW * 0.085), 0, Math.Max(88, winW * 0.085),
                        Math.Clamp(winH - artBottom - 8, 10, 58))
                    : new Thickness(16, 0, 16, 8);
                // Font scales with width against a 2024-wide reference, never above 12 or below
                // 10.
                text.FontSize = legacy && framed ? Math.Clamp(winW / 2024 * 12, 10, 12) : 12;
                text.Effect = legacy && framed
                    ? new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black, BlurRadius = 3, ShadowDepth = 0, Opacity = 1
                    }
                    : null;
            }
    }
}
