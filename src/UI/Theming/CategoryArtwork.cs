/*
 * Builds and caches background brushes for category cards: a dark fill chosen by section,
 * optionally a bundled PNG placed in the right part of the card around a focal point with a
 * feathered left edge, and a left-heavy darkening gradient. Each card's state lives in a weak
 * table, so its SizeChanged handler is attached once and every resize rebuilds the brush at the
 * new pixel size. Brushes are cached by section and rounded-up size, and decoded images by file
 * name. Under a clean, non-branded preset, calls that do not request artwork return a flat
 * two-colour gradient instead.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

public static class CategoryArtwork
{
    /// <summary>
    /// The key holds the section as passed, before lowercasing, so "Tools" and "tools" get separate
    /// entries although they render the same; the flat preset brush never enters this cache.
    /// </summary>
    private static readonly Dictionary<(string Section, int Width, int Height), Brush> Cache = new();
    /// <summary>
    /// Keyed by background file name; a missing file is never recorded, so File.Exists is checked
    /// again on each uncached build.
    /// </summary>
    private static readonly Dictionary<string, BitmapSource> Images = new();
    /// <summary>
    /// Remembers each card's section and mode so SizeChanged can rebuild the brush without the
    /// caller.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, State> Cards = new();

    /// <summary>
    /// Apply and ApplyArtwork differ only in the useArtwork flag passed to ApplyCore.
    /// </summary>
    public static void Apply(Border card, string section) => ApplyCore(card, section, false);

    public static void ApplyArtwork(Border card, string section) => ApplyCore(card, section, true);

    private static void ApplyCore(Border card, string section, bool useArtwork)
    {
        // The SizeChanged lambda is attached only the first time a card is seen, so repeated calls
        // update section and mode without stacking handlers.
        if (!Cards.TryGetValue(card, out var state))
        {
            state = new State();
            Cards.Add(card, state);
            card.SizeChanged += (_, _) => Update(card);
        }

        state.Section = section;
        state.UseArtwork = useArtwork;
        ApplicationThemeService.SetPreserveAppearance(card, true);
        Update(card);
    }

    private static void Update(Border card)
    {
        // ActualWidth and ActualHeight are 0 before layout; Create then falls back to 600 by 340,
        // and the first SizeChanged rebuilds at the real size.
        if (Cards.TryGetValue(card, out var state))
            card.Background = Create(
                state.Section,
                card.ActualWidth,
                card.ActualHeight,
                state.UseArtwork);
    }

    /// <summary>
    /// For callers without a card; it never requests artwork, so under a clean, non-branded preset
    /// it yields the flat gradient.
    /// </summary>
    public static Brush For(string section, double width = 600, double height = 340) => Create(section, width, height, false);

    private static Brush Create(string section, double width, double height, bool useArtwork)
    {
        // Built-in presets present a deliberate flat surface. The bundled artwork
        // is a separate, user-selected appearance and must never leak into them.
        if (!useArtwork && AppearancePresets.IsClean && !AppearancePresets.IsBrandedMultiTool)
        {
            // Built fresh on every call and neither cached nor frozen, unlike the artwork brushes.
            return new LinearGradientBrush(
                AppearancePresets.Palette.baseColor,
                AppearancePresets.Palette.surface,
                20);
        }

        // Sizes round up to whole pixels for the cache key, so 599.2 by 340.5 becomes 600 by 341;
        // zero or negative sizes use the 600 by 340 default.
        int w = (int)Math.Ceiling(width > 0 ? width : 600);
        int h = (int)Math.Ceiling(height > 0 ? height : 340);
        var key = (section, w, h);
        if (Cache.TryGetValue(key, out var cached)) return cached;

        // Matching is case-insensitive, and any unlisted section falls back to the "atlas"
        // background; "economy" and "trading" share one dark fill.
        var (background, dark) = section.ToLowerInvariant() switch
        {
            "guides" => ("sekhemas", "#142A3D"),
            "builds & classes" => ("invoker", "#38172C"),
            "search" => ("atlas-portal", "#392D16"),
            "regex builders" => ("genesis-tree-monastery-brightened", "#3C2117"),
            "tools" => ("doryani", "#291B3D"),
            "economy" => ("expedition-farrow-runestone", "#16342A"),
            "trading" => ("jado", "#16342A"),
            "community" => ("hilda", "#26213B"),
            // Guide Center node-backed sections. Distinct regions keep each
            // section recognisable without sharing the generic Atlas backdrop.
            "campaign" => ("breach-hive-hands-bright", "#142A3D"),
            "defence" => ("abyss-temple-gate", "#3C2117"),
            "classes" => ("tactician", "#38172C"),
            "items" => ("ritual-effigy-emblem", "#392D16"),
            "more" => ("incursion", "#153039"),
            "weapons" => ("warbringer", "#291B3D"),
            _ => ("atlas", "#153039")
        };

        // This rectangle covers the whole card and is reused for the base fill and for the
        // contrast overlay.
        var rect = new RectangleGeometry(new Rect(0, 0, w, h));
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark)), null, rect));

        var root = Path.GetDirectoryName(typeof(CategoryArtwork).Assembly.Location);
        // Images resolve relative to the directory of the running assembly.
        var path = Path.Combine(root!, "Resources", "Navigation", "Themes", background + ".png");
        // A cache miss on a missing file leaves image null, so the card gets only the fill and the
        // contrast overlay.
        if (!Images.TryGetValue(background, out var image) && File.Exists(path))
        {
            var loaded = new BitmapImage();
            loaded.BeginInit();
            // OnLoad decodes the whole file at EndInit so no stream stays open, and Freeze lets
            // the bitmap be shared.
            loaded.CacheOption = BitmapCacheOption.OnLoad;
            loaded.UriSource = new Uri(path);
            loaded.EndInit();
            loaded.Freeze();
            // These three images are trimmed by 8 px on the left, 16 on the right and 12 at top
            // and bottom; a 1000 by 600 image becomes 976 by 576 starting at (8, 12).
            bool cropFramed =
                background == "doryani" || background == "hilda" || background == "jado";
            image = cropFramed
                ? new CroppedBitmap(
                    loaded,
                    new Int32Rect(8, 12, loaded.PixelWidth - 24, loaded.PixelHeight - 24))
                : loaded;
            image.Freeze();
            Images[background] = image;
        }

        if (image is not null)
        {
            // The image occupies the right 62% of the card; at width 600 it starts at x 228 and is
            // 372 wide, full height.
            var imageRegion = new Rect(w * 0.38, 0, w * 0.62, h);
            // Each focus value is the share of the excess scaled image cut away before the viewbox
            // on that axis: 0 keeps the left or top edge, 1 keeps the right or bottom edge.
            var focus = background switch
            {
                "sekhemas" or "expedition-farrow-runestone" => (X: .85, Y: .5),
                "invoker" => (X: .52, Y: .06),
                "genesis-tree-monastery-brightened" => (X: .6, Y: .3),
                "doryani" or "hilda" or "jado" => (X: .5, Y: .12),
                // Keep Breach Hive's distinctive hands/rings in frame.
                "breach-hive-hands-bright" => (X: .55, Y: .35),
                // Keep the Abyss Temple's gate clear of the provenance chip.
                "abyss-temple-gate" => (X: .58, Y: .40),
                // Tall, head-and-shoulders campaign figures read the same at
                // the top edge; others keep character below the heading.
                "tactician" => (X: .6, Y: .0),
                "warbringer" => (X: .5, Y: .06),
                "ritual-effigy-emblem" => (X: .7, Y: .25),
                // The Incursion's totem is the composition's anchor; keep it
                // centred so it is never clipped by the heading or column edge.
                "incursion" => (X: .5, Y: .5),
                "atlas-portal" => (X: .55, Y: .3),
                _ => (X: .6, Y: .45)
            };
            // Three images scale by a target height of h raised toward 1.5h but capped at 480, so
            // h 340 gives 480 / PixelHeight; the others use a cover fit.
            double scale = background == "invoker" ||
                background == "tactician" ||
                background == "warbringer"
                ? Math.Max(h, Math.Min(h * 1.5, 480)) / image.PixelHeight
                : Math.Max(imageRegion.Width / image.PixelWidth, imageRegion.Height / image.PixelHeight);
            // Never scale below what covers the image region, then crop around the focal point.
            scale = Math.Max(scale, Math.Max(imageRegion.Width / image.PixelWidth, imageRegion.Height / image.PixelHeight));
            // For a 600 by 340 card and a 1000 by 600 image, the cover scale is max(0.372, 0.567)
            // = 0.567, giving 566.7 by 340; the 194.7 px excess times focus X 0.6 puts the viewbox
            // at x 0.206 with width 0.656 and full height.
            double scaledWidth = image.PixelWidth * scale;
            double scaledHeight = image.PixelHeight * scale;
            var viewbox = new Rect(
                (scaledWidth - imageRegion.Width) * focus.X / scaledWidth,
                (scaledHeight - imageRegion.Height) * focus.Y / scaledHeight,
                imageRegion.Width / scaledWidth,
                imageRegion.Height / scaledHeight);
            // Stretch.Fill is used because the viewbox was sized from the same scale, so the
            // selected fraction keeps the image's aspect ratio when it fills the region.
            var brush = new ImageBrush(image)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                Viewbox = viewbox
            };

            // The mask's box is the image region, so the image fades in from transparent at its
            // left edge to opaque 40% of the way across.
            var feather = new LinearGradientBrush(
                Colors.Transparent,
                Colors.Black,
                new Point(0, 0),
                new Point(0.4, 0));
            var imageGroup = new DrawingGroup { OpacityMask = feather };
            imageGroup.Children.Add(new GeometryDrawing(
                brush, null, new RectangleGeometry(imageRegion)));
            group.Children.Add(imageGroup);
        }

        // Alpha falls from 235 at the left edge to 185 at 42% and 32 at the right, darkening the
        // left of the card most.
        var contrast = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0)
        };
        contrast.GradientStops.Add(new GradientStop(Color.FromArgb(235, 12, 12, 10), 0));
        contrast.GradientStops.Add(new GradientStop(Color.FromArgb(185, 12, 12, 10), 0.42));
        contrast.GradientStops.Add(new GradientStop(Color.FromArgb(32, 12, 12, 10), 1));
        group.Children.Add(new GeometryDrawing(contrast, null, rect));
        // Frozen brushes can be cached and shared between cards without copying.
        group.Freeze();

        var brushResult = new DrawingBrush(group) { Stretch = Stretch.Fill };
        brushResult.Freeze();

        // Category switches are transient. Prevent a long-running session
        // from retaining an unbounded set of distinct window sizes.
        if (Cache.Count >= 128) Cache.Clear();
        Cache[key] = brushResult;
        return brushResult;
    }

    private sealed class State
    {
        public bool UseArtwork;
        /// <summary>
        /// Empty only until ApplyCore sets the section before the first Update.
        /// </summary>
        public string Section = "";
    }
}
