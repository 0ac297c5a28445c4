/*
 * Loads logo and taskbar-icon images from a Resources folder beside the app, caching each decoded,
 * frozen image by its relative path, and styles an intro screen's logo and credit text.
 * RelativePath chooses a file from the theme and an intro flag, Source and TaskbarSource load and
 * cache it, and ApplyIntro and ApplyCredit apply the result to WPF controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

internal static class ApplicationLogo
{
    /// <summary>
    /// Caches are plain dictionaries with no locking, so they assume callers on a single thread.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Images = new();
    private static readonly Dictionary<string, BitmapFrame> TaskbarIcons = new();

    internal static BitmapFrame? TaskbarSource(ApplicationTheme theme)
    {
        const string key = "Logo/multitool-taskbar-modern.ico";
        if (TaskbarIcons.TryGetValue(key, out var cached)) return cached;
        var fullPath = Path.Combine(AppContext.BaseDirectory, "Resources", key);
        // A missing file returns null without caching, so later calls check the disk again.
        if (!File.Exists(fullPath)) return null;
        var frame = BitmapFrame.Create(new Uri(fullPath, UriKind.Absolute), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // OnLoad reads the whole file at creation, and freezing makes the frame immutable and
        // shareable across threads.
        frame.Freeze();
        return TaskbarIcons[key] = frame;
    }

    /// <summary>
    /// For example, Modern with gameIntro false gives the full_2 PNG, and any other theme with
    /// gameIntro true gives Legacy/logo.png.
    /// </summary>
    internal static string RelativePath(ApplicationTheme theme, bool gameIntro = false) => theme switch
    {
        ApplicationTheme.Modern when !gameIntro => "Logo/logo-poe2-multitool-full_2.png",
        ApplicationTheme.Modern => "Logo/logo-poe2-multitool-redraw-v2_2.png",
        _ when !gameIntro => "Legacy/multitool_icon.ico",
        _ => "Legacy/logo.png"
    };

    internal static BitmapImage? Source(ApplicationTheme theme, bool gameIntro = false)
    {
        var key = RelativePath(theme, gameIntro);
        if (Images.TryGetValue(key, out var cached)) return cached;
        // Resolved from the assembly's own directory, whereas TaskbarSource uses
        // AppContext.BaseDirectory.
        var assemblyDir = Path.GetDirectoryName(typeof(ApplicationLogo).Assembly.Location)!;
        var fullPath = Path.Combine(assemblyDir, "Resources", key);
        if (!File.Exists(fullPath)) return null;
        var image = new BitmapImage();
        image.BeginInit();
        // The cache option must be set between BeginInit and EndInit so the file is read fully and
        // not held open.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(fullPath, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return Images[key] = image;
    }

    internal static void ApplyIntro(Image logo, TextBlock? legacyCredit)
    {
        var theme = ApplicationThemeService.Current;
        ApplicationThemeService.SetPreserveAppearance(logo, true);
        // The intro variant is only requested for Modern, so other themes get the Legacy icon.
        logo.Source = Source(theme, theme == ApplicationTheme.Modern);
        // Square sizing: 480 for Modern, 440 otherwise.
        logo.Height = logo.Width = theme == ApplicationTheme.Modern ? 480 : 440;
        if (legacyCredit is not null) ApplyCredit(legacyCredit);
    }

    internal static void ApplyCredit(TextBlock credit)
    {
        ApplicationThemeService.SetPreserveAppearance(credit, true);
        credit.Text = "Made by Orlin Vask";
        credit.Visibility = Visibility.Visible;
        credit.FontFamily = new FontFamily("Georgia");
        credit.FontWeight = FontWeights.Bold;
        credit.FontSize = 64;
        credit.TextAlignment = TextAlignment.Center;
        credit.Margin = new Thickness(0, 8, 0, 12);
        System.Windows.Documents.Typography.SetCapitals(credit, System.Windows.FontCapitals.SmallCaps);
        // A top-to-bottom gradient that runs from light to dark, with two close stops near the
        // middle.
        var brush = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
        brush.GradientStops.Add(new(Color.FromRgb(0xF6, 0xD8, 0x8F), 0));
        brush.GradientStops.Add(new(Color.FromRgb(0xDE, 0xB4, 0x5D), .45));
        brush.GradientStops.Add(new(Color.FromRgb(0xD7, 0xAE, 0x59), .52));
        brush.GradientStops.Add(new(Color.FromRgb(0x99, 0x72, 0x34), 1));
        brush.Freeze();
        credit.Foreground = brush;
        // A direction of 315 with depth 2 offsets the shadow toward the lower right.
        credit.Effect = new DropShadowEffect { Color = Color.FromRgb(0x14, 0x0E, 0x07), ShadowDepth = 2, BlurRadius = 2, Opacity = 1, Direction = 315 };
    }
}
