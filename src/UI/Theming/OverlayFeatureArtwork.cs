/*
 * Turns section titles into one of three artwork keys and draws a vector icon for each key on a
 * 128 by 128 canvas. Raw builds each icon once and keeps the frozen result in Cache for the rest
 * of the process. Resolve wraps that icon in a style picked from the AppearancePresets flags and
 * stores the result in Resolved, keyed by icon key, style and accent. Frame is the style wrapper
 * drawn in this file: a filled ring with the icon placed inside it.
 */
using System.Windows;
using System.Windows.Media;

namespace PoE2Tool.UI.Theming;
/// <summary>Minimal, theme-neutral artwork for named overlay sections.</summary>
public static class OverlayFeatureArtwork
{
    /// <summary>
    /// Keyed by Identity result, so it holds at most three entries; entries are never removed.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Cache = [];
    /// <summary>
    /// Keyed by "identity:style:accent", so a change of preset or accent produces a new entry
    /// instead of reusing a stale tile.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> Resolved = [];

    /// <summary>
    /// Strips the text to lowercase letters and digits, then matches: "Open Vouchers" becomes
    /// "openvouchers" and yields "vouchers", while "Speedrun Timer" becomes "speedruntimer" and
    /// yields "speedrun". The speedrun test is a substring test and is checked first; the others
    /// need an exact match, and anything else returns null.
    /// </summary>
    public static string? Identity(string text)
    {
        var value = new string(text.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
        return value switch
        {
            var candidate when candidate.Contains("speedrun", StringComparison.Ordinal) => "speedrun",
            "vouchers" or "openvouchers" => "vouchers",
            "ingamenotes" or "notesoverlay" or "viewnotes" => "notes",
            _ => null,
        };
    }

    public static ImageSource? Raw(string title)
    {
        var key = Identity(title);
        if (key is null) return null;
        if (Cache.TryGetValue(key, out var cached)) return cached;

        var drawing = new DrawingGroup();
        // The transparent square fixes the drawing's bounds at 0 to 128 on both axes, so every
        // icon scales the same way whatever area its shapes cover.
        drawing.Children.Add(new GeometryDrawing(Brushes.Transparent, null!, new RectangleGeometry(new(0, 0, 128, 128))));
        var gold = Brush("#DFB45F");
        var paleGold = Brush("#FFE0A0");
        var dark = Brush("#29262A");
        var red = Brush("#A82D3F");
        var outline = new Pen(Brush("#191719"), 3) { LineJoin = PenLineJoin.Round };
        // The helpers append to the shared drawing in call order, so later calls paint over
        // earlier ones; the default pen is the dark outline.
        void Path(string path, Brush fill, Pen? pen = null)
            => drawing.Children.Add(new GeometryDrawing(fill, pen ?? outline, Geometry.Parse(path)));
        // Adds an outline-only drawing with no fill and round caps, used for lines and ticks.
        void Stroke(string path, Brush color, double width = 3)
            => drawing.Children.Add(new GeometryDrawing(null, new Pen(color, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Geometry.Parse(path)));
        void Dot(double x, double y, double radius, Brush fill, Pen? pen = null)
            => drawing.Children.Add(new GeometryDrawing(fill, pen ?? outline, new EllipseGeometry(new(x, y), radius, radius)));

        // Identity returns only three non-null keys, so the final else branch draws the "notes"
        // artwork.
        if (key == "speedrun")
        {
            Path("M51,8 L77,8 77,19 70,23 70,30 58,30 58,23 51,19 Z", gold);
            Stroke("M55,12 L73,12", paleGold, 2);
            Path("M92,26 L102,19 111,31 101,38 Z", red);
            Path("M18,32 L26,24 34,34 26,43 Z", gold);
            Dot(64, 75, 46, dark, new Pen(gold, 6));
            Dot(64, 75, 36, Brush("#171C24"), new Pen(paleGold, 2));
            Path("M65,40 C86,41 99,57 99,75 L65,75 Z", Brush("#6F252D"), new Pen(Brush("#6F252D"), 0));
            foreach (var tick in new[] { "M64,43 L64,49", "M90,75 L96,75", "M64,101 L64,107", "M32,75 L38,75" })
                Stroke(tick, gold);
            Stroke("M64,75 L80,54", paleGold, 5);
            Stroke("M64,75 L50,65", gold, 4);
            Dot(64, 75, 4, red, new Pen(paleGold, 1));
            Path("M35,111 L45,120 54,118 44,113 Z", gold);
            Path("M84,113 L74,118 83,120 93,111 Z", gold);
        }
        else if (key == "vouchers")
        {
            Path("M23,14 L113,30 108,53 Q96,54 103,66 L98,92 9,75 14,51 Q27,50 20,38 Z", red);
            Path("M13,41 L105,25 109,49 Q98,55 113,62 L117,86 25,104 21,80 Q34,74 17,65 Z", gold);
            Path("M28,49 L92,38 99,79 35,91 Z", Brush("#E4C987"), new Pen(paleGold, 2));
            Stroke("M39,60 L75,54 M42,70 L67,65", dark, 4);
            Dot(85, 76, 15, red, new Pen(gold, 3));
            Stroke("M78,77 L83,82 94,69", paleGold, 3);
        }
        else
        {
            Path("M29,13 L94,9 110,22 103,115 31,122 18,109 Z", dark);
            Path("M32,18 L93,15 103,24 96,110 33,116 24,106 Z", red);
            Path("M42,23 L91,20 96,28 90,104 39,109 33,101 Z", Brush("#E4C987"));
            Path("M90,20 L89,38 103,25 Z", paleGold);
            Path("M66,18 L78,17 75,53 68,46 62,52 Z", red);
            foreach (var y in new[] { 54, 69, 84 })
            {
                Path($"M42,{y} L50,{y - 1} 49,{y + 7} 41,{y + 8} Z", dark, new Pen(gold, 1));
                Stroke($"M57,{y + 2} L79,{y}", Brush("#75613D"), 2);
            }
            foreach (var y in new[] { 31, 52, 74, 96 })
            {
                Dot(28, y, 4, gold, new Pen(dark, 1.5));
                Stroke($"M20,{y} L31,{y}", paleGold, 2);
            }
            Path("M79,99 L105,53 117,45 117,59 88,107 76,111 Z", gold);
            Path("M86,98 L110,57 114,58 90,101 Z", paleGold, new Pen(paleGold, 0));
            Path("M76,111 L79,99 88,107 Z", dark, new Pen(gold, 1));
        }

        // Freezing makes the drawing and image immutable, which WPF requires before one instance
        // can be shared through the static cache and used across threads.
        drawing.Freeze();
        var value = new DrawingImage(drawing);
        value.Freeze();
        // The assignment stores the image and also returns it.
        return Cache[key] = value;
    }

    /// <summary>
    /// The same key is passed to Raw as a title, so any text that Identity accepts works here, and
    /// null comes back for anything else.
    /// </summary>
    public static ImageSource? Resolve(string key)
    {
        var raw = Raw(key);
        if (raw == null) return null;
        // Include accent and outer-shape identity so Apply replaces cached tiles.
        var style = AppearancePresets.UseMultiToolIcons ? "mt"
            : AppearancePresets.UseMedallionIcons ? "relic"
            : AppearancePresets.UseGoldIcons ? "gold"
            : AppearancePresets.UseNoAiIcons ? "poe"
            : "circular";
        // Uses the normalised identity, so "Open Vouchers" and "vouchers" share one entry, for
        // example "vouchers:gold:" followed by the accent.
        var resolvedKey = $"{Identity(key)}:{style}:{AppearancePresets.Accent}";
        if (Resolved.TryGetValue(resolvedKey, out var resolved)) return resolved;

        // The "mt" and "poe" styles fall through to the unframed raw image.
        var value = style switch
        {
            "relic" => NavigationArtwork.MedallionIcon(key, raw),
            "gold" => Frame(raw, true),
            "circular" => NavigationArtwork.FrameFeatureIcon("overlay-feature:" + Identity(key), raw),
            _ => raw,
        };
        // Instead of evicting single entries, the whole cache is emptied once it holds 65, so it
        // never grows past 65 entries.
        if (Resolved.Count > 64)
            Resolved.Clear();
        return Resolved[resolvedKey] = value;
    }

    /// <summary>
    /// The ring is centred at 80,80 with radius 75 and a 4-unit pen, so it spans roughly 3 to 157;
    /// the icon is placed in a 102 by 108 box starting at 29,24.
    /// </summary>
    private static ImageSource Frame(ImageSource icon, bool gold)
    {
        var group = new DrawingGroup();
        var accent = Brush(gold ? "#DFB45F" : "#B5BEC8");
        group.Children.Add(new GeometryDrawing(Brush("#18202A"), new Pen(accent, 4), new EllipseGeometry(new(80, 80), 75, 75)));
        group.Children.Add(new ImageDrawing(icon, new(29, 24, 102, 108)));
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
    private static Brush Brush(string color) => new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(color));
}
