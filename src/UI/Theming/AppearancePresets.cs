/*
 * Defines the app's numbered appearance styles and builds the tiles drawn in their galleries.
 * Styles 0 and 1 are the Legacy and Classic application themes with the Original preset; styles 2
 * and up index the Ordered array. Select and Preview turn an index into the shared static state:
 * the Current preset, the icon-mode flags, the application theme and the window frame. Palette,
 * Surface and the card builders then read that state back. Preview returns a closure that puts the
 * snapshot back, so the caller must run it to end the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace PoE2Tool.UI.Theming;

public static class AppearancePresets
{
    /// <summary>
    /// The position in this array plus 2 is the public style index, so reordering it renumbers
    /// every style from 2 up.
    /// </summary>
    static readonly AppearancePreset[] Ordered = { AppearancePreset.Slate, AppearancePreset.Minimal, AppearancePreset.CleanGold, AppearancePreset.MultiTool, AppearancePreset.MultiToolBrand, AppearancePreset.Obsidian, AppearancePreset.Aether, AppearancePreset.Verdant };
    static readonly Dictionary<AppearancePreset, (Color accent, Color baseColor, Color surface, Color border)> Palettes = new()
    {
        [AppearancePreset.Slate] = (Rgb("#D7B56D"), Rgb("#11141A"), Rgb("#1B222C"), Rgb("#313B4A")),
        [AppearancePreset.Minimal] = (Rgb("#D7B56D"), Rgb("#0B0B0D"), Rgb("#17181C"), Rgb("#2A2B30")),
        [AppearancePreset.CleanGold] = (Rgb("#DDB870"), Rgb("#100E0B"), Rgb("#24201A"), Rgb("#3D3022")),
        [AppearancePreset.MultiTool] = (Rgb("#DAB870"), Rgb("#100D09"), Rgb("#231E15"), Rgb("#3A3020")),
        [AppearancePreset.MultiToolBrand] = (Rgb("#6747FF"), Rgb("#06060A"), Rgb("#111116"), Rgb("#332866")),
        [AppearancePreset.Obsidian] = (Rgb("#C99614"), Rgb("#080808"), Rgb("#181818"), Rgb("#332A13")),
        [AppearancePreset.Aether] = (Rgb("#66E7F5"), Rgb("#03060B"), Rgb("#09121E"), Rgb("#123A52")),
        [AppearancePreset.Verdant] = (Rgb("#7CCB4A"), Rgb("#050A05"), Rgb("#0D150D"), Rgb("#254723"))
    };

    /// <summary>
    /// Frozen surface brushes cached by SelectedIndex. Entries are never removed, which relies on
    /// each index always giving the same palette.
    /// </summary>
    static readonly Dictionary<int, Brush> Surfaces = new();

    public static AppearancePreset Current { get; private set; } = AppearancePreset.Original;
    /// <summary>
    /// Patterns bind tighter than &amp;&amp;, so this reads as (Current is MultiTool or
    /// MultiToolBrand) and the theme is Classic. The Legacy theme turns every MultiTool flag off
    /// whatever Current holds.
    /// </summary>
    public static bool IsMultiTool => Current is AppearancePreset.MultiTool or AppearancePreset.MultiToolBrand && ApplicationThemeService.Current == ApplicationTheme.Classic;
    public static bool UseMultiToolIcons { get; set; }
    public static bool IsClean => Current != AppearancePreset.Original && ApplicationThemeService.Current == ApplicationTheme.Classic;
    public static bool IsBrandedMultiTool => Current == AppearancePreset.MultiToolBrand && ApplicationThemeService.Current == ApplicationTheme.Classic;

    /// <summary>
    /// Original maps to 1. A preset missing from Ordered makes Array.IndexOf return -1, which also
    /// gives 1.
    /// </summary>
    public static int IndexOf(AppearancePreset preset) =>
        preset == AppearancePreset.Original ? 1 : Array.IndexOf(Ordered, preset) + 2;

    /// <summary>
    /// Any index below 2, including negatives, gives Original. An index past Count - 1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static AppearancePreset PresetAt(int index) =>
        index >= 2 ? Ordered[index - 2] : AppearancePreset.Original;

    /// <summary>
    /// True only for indexes 5 and 6, MultiTool and MultiToolBrand.
    /// </summary>
    public static bool IsEmblemStyle(int index) =>
        PresetAt(index) is AppearancePreset.MultiTool or AppearancePreset.MultiToolBrand;

    /// <summary>
    /// A non-Original preset under the Legacy theme reports 0 here, because IsClean also needs the
    /// Classic theme.
    /// </summary>
    public static int SelectedIndex
        => IsClean ? IndexOf(Current)
            : ApplicationThemeService.Current != ApplicationTheme.Legacy ? 1 : 0;
    public static string Label => StyleName(SelectedIndex);
    /// <summary>
    /// Traced through Ordered, index 4 is CleanGold and shows "Patina", 5 shows "2D Art" and 6
    /// shows "MultiTool". Any other preset shows its enum name.
    /// </summary>
    public static string StyleName(int index) =>
        index < 2 ? (index == 0 ? "Legacy" : "Classic")
            : PresetAt(index) switch
            {
                AppearancePreset.MultiTool => "2D Art",
                AppearancePreset.MultiToolBrand => "MultiTool",
                AppearancePreset.CleanGold => "Patina",
                var preset => preset.ToString()
            };

    /// <summary>
    /// Index 5 or 6 gives "MultiTool", 2 to 9 otherwise give "NoAi", and 0 or 1 give "Fancy".
    /// </summary>
    public static string DefaultIconMode(int index) =>
        IsEmblemStyle(index) ? "MultiTool" : index >= 2 ? "NoAi" : "Fancy";

    /// <summary>
    /// The two theme-only styles plus the eight presets, so 10.
    /// </summary>
    public static int Count => Ordered.Length + 2;

    /// <summary>
    /// Forces the branded palette and the Classic theme without saving a preference. The icon flags
    /// and the window frame stay as they are.
    /// </summary>
    internal static void ApplyUpdaterPresentation()
    {
        Current = AppearancePreset.MultiToolBrand;
        ApplicationThemeService.ApplyForced(ApplicationTheme.Classic);
    }

    /// <summary>
    /// Swaps only positions 1 and 2, so the gallery shows 0, 2, 1, 3, … 9. OrderBy is stable, and
    /// every other key equals its own index.
    /// </summary>
    public static IEnumerable<int> GalleryOrder
        => Enumerable.Range(0, Count).OrderBy(i => i switch
        {
            2 => 1,
            1 => 2,
            _ => i
        });

    public static WindowFrameStyle DefaultFrame(int index)
    {
        if (index == 0) return WindowFrameStyle.None;
        if (index == 1) return WindowFrameStyle.Wyrm;
        // A preset with no arm here leaves the frame that is already selected.
        return PresetAt(index) switch
        {
            AppearancePreset.MultiToolBrand => WindowFrameStyle.MultiToolLogo,
            AppearancePreset.MultiTool => WindowFrameStyle.MultiTool,
            AppearancePreset.CleanGold => WindowFrameStyle.Bloodthorn,
            AppearancePreset.Slate => WindowFrameStyle.Onyx,
            AppearancePreset.Minimal => WindowFrameStyle.None,
            AppearancePreset.Obsidian => WindowFrameStyle.Runic,
            AppearancePreset.Aether => WindowFrameStyle.Tempest,
            AppearancePreset.Verdant => WindowFrameStyle.Ironwood,
            _ => WindowFrameService.Current
        };
    }

    public static bool UseMedallionIcons { get; set; }
    public static bool UseGameArtworkIcons { get; set; }
    public static bool UseGoldIcons { get; set; }
    public static bool UseNoAiIcons { get; set; }

    public static Color Accent => Palette.accent;

    /// <summary>
    /// Original takes the palette of style 0 or 1, depending on the theme. That keeps Palette in
    /// step with SelectedIndex in the usual case.
    /// </summary>
    internal static (Color accent, Color baseColor, Color surface, Color border) Palette =>
        Current == AppearancePreset.Original
            ? PreviewPalette(ApplicationThemeService.Current != ApplicationTheme.Legacy ? 1 : 0)
            : Palettes[Current];

    /// <summary>
    /// Styles 0 and 1 share the accent, surface and border and differ only in base colour.
    /// </summary>
    internal static (Color accent, Color baseColor, Color surface, Color border) PreviewPalette(int index) =>
        index < 2 ? (Rgb("#DAB870"), Rgb(index == 0 ? "#100D09" : "#121516"), Rgb("#231E15"), Rgb("#3A3020"))
        : Palettes[PresetAt(index)];

    /// <summary>
    /// ColorConverter parses the "#RRGGBB" literals. A malformed string throws when the static
    /// dictionary initialises.
    /// </summary>
    static Color Rgb(string value) => (Color)ColorConverter.ConvertFromString(value);

    internal static Brush Surface
    {
        get
        {
            // The cache is keyed by the index rather than the preset, because index 0 and index 1
            // both map to Original but use different base colours.
            if (Surfaces.TryGetValue(SelectedIndex, out var brush)) return brush;
            // The gradient runs at a 35-degree angle from base to surface.
            Brush surface = Current == AppearancePreset.MultiToolBrand ? SiteSurface.MultiToolCanvas
                : new LinearGradientBrush(Palette.baseColor, Palette.surface, 35);
            // Freezing makes the cached brush shareable across elements and read-only. Without it,
            // a consumer that changed the brush would change every user of this entry.
            surface.Freeze();
            return Surfaces[SelectedIndex] = surface;
        }
    }

    public static void Select(int index, string? iconMode = null)
    {
        // Valid indexes are 0 to Count - 1.
        if (index < 0 || index >= Count) throw new ArgumentOutOfRangeException(nameof(index));
        // Rejects any icon mode outside the seven known names. Null means the style's default from
        // DefaultIconMode.
        if (iconMode is not (null or "Fancy" or "Classic" or "GameArt" or "Poe2" or "NoAi" or "Medallions" or "MultiTool")) throw new ArgumentOutOfRangeException(nameof(iconMode));
        var preset = PresetAt(index);
        var theme = index == 0 ? ApplicationTheme.Legacy : ApplicationTheme.Classic;
        // Runs before Current changes, because SelectedIndex reads Current. Re-selecting the
        // active style therefore skips writing the preference.
        if (index != SelectedIndex) ThemePreference.Save(theme, preset);
        Current = preset;
        // For example, Select(2) with no mode resolves to "NoAi". That sets UseNoAiIcons and
        // clears the other four flags.
        iconMode ??= DefaultIconMode(index);
        UseMultiToolIcons = iconMode == "MultiTool";
        // GameArt and Medallions also turn on the NoAi flag, so they act as variants of it.
        UseNoAiIcons = iconMode is "NoAi" or "GameArt" or "Medallions";
        UseMedallionIcons = iconMode == "Medallions";
        UseGameArtworkIcons = iconMode == "GameArt";
        UseGoldIcons = iconMode == "Poe2";
        // The theme is applied after Current and the flags are set, so anything that redraws on
        // the theme change reads the new preset.
        ApplicationThemeService.ApplyForced(theme);
        WindowFrameService.Select(DefaultFrame(index));
    }

    internal static bool IsPreview { get; private set; }

    internal static Action Preview(int index)
    {
        // Snapshots the theme and every flag Preview overwrites, so the closure can restore them
        // exactly.
        var original = (Current, ApplicationThemeService.Current, UseMultiToolIcons, UseNoAiIcons, UseMedallionIcons, UseGameArtworkIcons, UseGoldIcons);
        IsPreview = true;
        Current = PresetAt(index);
        UseMultiToolIcons = DefaultIconMode(index) == "MultiTool";
        // Unlike Select, only the default mode is previewed. Both emblem styles set only the
        // MultiTool flag, and every other style sets only the NoAi flag.
        UseNoAiIcons = DefaultIconMode(index) == "NoAi";
        UseGoldIcons = UseGameArtworkIcons = UseMedallionIcons = false;
        ApplicationThemeService.ApplyForced(index == 0 ? ApplicationTheme.Legacy : ApplicationTheme.Classic);
        // WindowFrameService.Preview hands back its own undo action, and the closure below calls
        // it.
        var restoreFrame = WindowFrameService.Preview(DefaultFrame(index));
        return () =>
        {
            (Current, var theme, UseMultiToolIcons, UseNoAiIcons, UseMedallionIcons, UseGameArtworkIcons, UseGoldIcons) = original;
            ApplicationThemeService.ApplyForced(theme);
            restoreFrame();
            IsPreview = false;
        };
    }

    /// <summary>
    /// Walks through crops and drawing images down to the bitmap URIs. A BitmapImage with no
    /// UriSource passes null to IsGamePath and counts as false.
    /// </summary>
    internal static bool IsGameSource(ImageSource? source) => source switch
    {
        BitmapImage image => IsGamePath(image.UriSource?.OriginalString),
        CroppedBitmap crop => IsGameSource(crop.Source),
        DrawingImage art => GameDrawing(art.Drawing),
        _ => false
    };
    /// <summary>
    /// A group counts only if every child does, and an empty group passes. Drawings that hold no
    /// image, such as plain geometry, count as true, so vector overlays do not disqualify a group.
    /// </summary>
    static bool GameDrawing(Drawing drawing) => drawing switch
    {
        ImageDrawing image => IsGameSource(image.ImageSource),
        GeometryDrawing geometry when geometry.Brush is ImageBrush brush => IsGameSource(brush.ImageSource),
        DrawingGroup group => group.Children.All(GameDrawing),
        _ => true
    };
    static bool IsGamePath(string? path)
    {
        // Backslashes become forward slashes so both separator styles match the folder fragments.
        path = path?.Replace('\\', '/');
        return path is not null && new[] { "/Resources/Mechanics/", "/Resources/PoE2Classes/", "/Resources/DashboardItems/", "/Resources/Navigation/PoE2/", "/Resources/BuildPlanner/gem-icons/", "/Resources/Navigation/WebsiteTabs.png" }.Any(folder => path.Contains(folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Unlike IsGameSource, this also looks through FormatConvertedBitmap.
    /// </summary>
    internal static bool IsIllustration(ImageSource? source) => source switch
    {
        BitmapImage image => IllustrationPath(image.UriSource?.OriginalString),
        CroppedBitmap crop => IsIllustration(crop.Source),
        FormatConvertedBitmap converted => IsIllustration(converted.Source),
        DrawingImage art => IllustrationDrawing(art.Drawing),
        _ => false
    };

    /// <summary>
    /// One illustrated child is enough here, and drawings that hold no image count as false. An
    /// empty group is therefore false.
    /// </summary>
    static bool IllustrationDrawing(Drawing drawing) => drawing switch
    {
        ImageDrawing image => IsIllustration(image.ImageSource),
        GeometryDrawing { Brush: ImageBrush brush } => IsIllustration(brush.ImageSource),
        DrawingGroup group => group.Children.Any(IllustrationDrawing),
        _ => false
    };

    static bool IllustrationPath(string? path)
    {
        path = path?.Replace('\\', '/');
        // Brand logos sit inside the Legacy folder, and ItemDisplay sits inside Artwork. Both are
        // excluded before the folder test, or they would match it.
        if (path is null || IsBrandPath(path)
            || path.Contains("/Artwork/ItemDisplay/", StringComparison.OrdinalIgnoreCase)) return false;
        return new[]
        {
            "/Resources/Artwork/", "/Resources/Backgrounds/", "/Resources/Wallpapers/",
            "/Resources/Legacy/", "/Resources/Navigation/Custom/",
            "/Resources/Navigation/Themes/", "/Resources/Support/"
        }.Any(folder => path.Contains(folder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uses the null-forgiving operator, so a null path throws here. IllustrationPath rules out
    /// null before it calls this.
    /// </summary>
    internal static bool IsBrandPath(string? path) =>
        new[] { "/Resources/Legacy/logo.png", "/Resources/Legacy/multitool_icon.ico" }
            .Any(logo => path!.Replace('\\', '/').EndsWith(logo, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// An explicit preview style of 0 means Legacy. With no preview, the active theme decides.
    /// </summary>
    static bool LegacyTiles(int? previewStyle) => previewStyle == 0
        || previewStyle is null && ApplicationThemeService.Current == ApplicationTheme.Legacy;
    static Brush TileSurface(Brush brush, bool legacy)
    {
        if (!legacy) return brush;
        // Frozen brushes cannot be changed, so the muted copy is cloned, set to 22% opacity and
        // frozen again. The caller's brush stays untouched.
        var muted = brush.Clone();
        muted.Opacity = 0.22;
        muted.Freeze();
        return muted;
    }

    public static UIElement GameCard(string title, ImageSource? preferredIcon = null, int? previewStyle = null)
    {
        // This branch runs only when previewStyle is null, so branded works out as Current !=
        // MultiTool.
        if (previewStyle is null && UseMultiToolIcons)
            return MultiToolArtwork.Card(title, branded: previewStyle is null
                ? Current != AppearancePreset.MultiTool
                : PresetAt(previewStyle.Value) == AppearancePreset.MultiToolBrand);
        // A preview tile takes the colours of the style it previews rather than the active one.
        var colors = previewStyle is null ? Palette : PreviewPalette(previewStyle.Value);
        var card = new Grid { Name = "GameArtworkCard", ClipToBounds = true, IsHitTestVisible = false, Background = Brushes.Transparent };
        ApplicationThemeService.SetPreserveAppearance(card, true);
        var source = NavigationArtwork.GameArtSource(title, preferredIcon);

        // The glow starts fully transparent, and the hover animation fades it in.
        var subjectGlow = new DropShadowEffect { Color = colors.accent, BlurRadius = 22, ShadowDepth = 0, Opacity = 0 };
        var image = new Image
        {
            Effect = subjectGlow,
            Name = "GameArtworkSubject",
            Source = source,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            Margin = new Thickness(6, 3, 6, 28),
            RenderTransformOrigin = new System.Windows.Point(.5, .5),
            RenderTransform = new ScaleTransform(1, 1),
            Opacity = .95
        };
        ApplicationThemeService.SetPreserveAppearance(image, true);
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        // Children of a Grid stack in the order they are added, so the title text added next draws
        // over the image.
        card.Children.Add(WorkspaceTextScale.FitArtwork(image));
        card.Children.Add(new TextBlock
        {
            Text = title, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(14, 10, 14, 12)
        });

        // Loaded can fire again each time the card is re-attached to the tree. The flag stops the
        // hover handlers being added twice.
        bool hooked = false;
        card.Loaded += (_, _) =>
        {
            if (hooked) return;
            DependencyObject? parent = card;
            // Climbs the visual tree to the nearest enclosing Button, which is the element that
            // receives the mouse events.
            while (parent is not null && parent is not Button)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            // With no Button yet, hooked stays false, so a later Loaded can try again.
            if (parent is not Button button) return;
            hooked = true;
            // Starting a new animation on a property replaces the running one, so a quick hover-in
            // and hover-out reverses smoothly from the current scale.
            void pulse(double scale)
            {
                var transform = (ScaleTransform)image.RenderTransform;
                var animation = new DoubleAnimation(scale, TimeSpan.FromMilliseconds(140));
                transform.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
                transform.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
                // Hovering to 1.04 raises the glow to 0.7 over 140 ms, and returning to 1 fades it
                // back to 0.
                subjectGlow.BeginAnimation(DropShadowEffect.OpacityProperty, new DoubleAnimation(scale > 1 ? .7 : 0, TimeSpan.FromMilliseconds(140)));
            }
            button.MouseEnter += (_, _) => pulse(1.04);
            button.MouseLeave += (_, _) => pulse(1);
        };
        return card;
    }

    /// <summary>
    /// Radial shade, clear at the middle and dark at the edges. Its centre is set a little above
    /// the middle, at 45% of the height.
    /// </summary>
    static Brush CornerShade()
    {
        var stops = new GradientStopCollection
        {
            new(Colors.Transparent, 0),
            new(Color.FromArgb(20, 0, 0, 0), .45),
            new(Color.FromArgb(190, 0, 0, 0), 1)
        };
        return new RadialGradientBrush(stops)
        {
            Center = new System.Windows.Point(.5, .45), GradientOrigin = new System.Windows.Point(.5, .45),
            RadiusX = .7, RadiusY = .8
        };
    }

    public static UIElement Card(string title, ImageSource? preferredIcon = null, int? previewStyle = null, bool medallions = false, string? identity = null)
    {
        // As in GameCard, previewStyle is null here, so branded is true unless Current is
        // MultiTool. The identity is passed through as well.
        if (previewStyle is null && UseMultiToolIcons)
            return MultiToolArtwork.Card(title, identity, branded: previewStyle is null
                ? Current != AppearancePreset.MultiTool
                : PresetAt(previewStyle.Value) == AppearancePreset.MultiToolBrand);
        var colors = previewStyle is null ? Palette : PreviewPalette(previewStyle.Value);
        var accent = new SolidColorBrush(colors.accent);
        var card = new Grid { Name = "TransparentStyleCard", ClipToBounds = true, Background = Brushes.Transparent, IsHitTestVisible = false };
        ApplicationThemeService.SetPreserveAppearance(card, true);
        // Added first so it sits behind the image. It is a radial wash of the accent colour toward
        // the right side and starts invisible.
        var glow = new Border
        {
            Opacity = 0,
            Background = new RadialGradientBrush(colors.accent, Colors.Transparent)
            {
                Center = new System.Windows.Point(.82, .4),
                GradientOrigin = new System.Windows.Point(.82, .4),
                RadiusX = .8,
                RadiusY = .9
            }
        };
        card.Children.Add(glow);
        var image = new Image
        {
            Source = medallions ? NavigationArtwork.MedallionIcon(title, preferredIcon) : NavigationArtwork.NoAiIcon(title, preferredIcon),
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(16, 12, 16, 45),
            Opacity = .85,
            RenderTransformOrigin = new System.Windows.Point(.5, .5),
            RenderTransform = new ScaleTransform(1, 1)
        };
        // Caps the image at the card's rendered width, so a wide source cannot spread wider than
        // the tile.
        image.SetBinding(FrameworkElement.MaxWidthProperty, new Binding("ActualWidth") { Source = card });
        card.Children.Add(WorkspaceTextScale.FitArtwork(image));
        // Same re-entry guard and Button search as in GameCard.
        bool hooked = false;
        card.Loaded += (_, _) =>
        {
            if (hooked) return;
            DependencyObject? parent = card;
            while (parent is not null && parent is not Button)
                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            if (parent is not Button button) return;
            hooked = true;
            void emphasize(double scale, double opacity)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(180));
                var transform = (ScaleTransform)image.RenderTransform;
                transform.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, duration));
                transform.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, duration));
                glow.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(opacity, duration));
            }
            // On hover the image scales to 1.045 and the glow rises to 0.22 over 180 ms. Leaving
            // returns both to their resting values.
            button.MouseEnter += (_, _) => emphasize(1.045, .22);
            button.MouseLeave += (_, _) => emphasize(1, 0);
        };
        // A thin accent bar along the top edge, drawn over the image because it is added later.
        card.Children.Add(new Border { Height = 2, Background = accent, VerticalAlignment = VerticalAlignment.Top, Opacity = .65 });
        card.Children.Add(new TextBlock
        {
            Text = title, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), FontWeight = FontWeights.SemiBold, FontSize = 15,
            Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(16, 12, 16, 18)
        });
        return card;
    }
}
