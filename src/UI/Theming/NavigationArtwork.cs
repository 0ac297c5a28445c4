using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Icons for the current theme and icon mode. Files live under Resources/Navigation beside the
/// assembly, one folder per set, named after the key or title with every run of other characters
/// turned into a hyphen: "rail:tools" under Classic is Classic/rail-tools.png.
/// </summary>
internal static class NavigationArtwork
{
    /// <summary>
    /// Only files that were found are stored, so art added later is picked up on the next call.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> Images = [];

    /// <summary>Segoe MDL2 Assets glyphs for commands drawn from the icon font.</summary>
    internal static IReadOnlyDictionary<string, string> Glyphs { get; } = new Dictionary<string, string>
    {
        ["rail:quick"] = "\uE945",
        ["nav:style"] = "\uE771",
    };

    private static string Root => Path.Combine(
        Path.GetDirectoryName(typeof(NavigationArtwork).Assembly.Location) ?? AppContext.BaseDirectory,
        "Resources", "Navigation");

    // Dark uses the filigree set, Classic the flat outlines.
    private static string ThemeSet => ApplicationThemeService.Current == ApplicationTheme.Classic ? "Classic" : "Dark";

    internal static ImageSource? GetIcon(string key, string? label = null)
    {
        // MultiTool mode shows its emblems everywhere; the part after the prefix names the rail
        // keys, so "rail:guides" reaches the guides emblem.
        if (AppearancePresets.UseMultiToolIcons)
            return MultiToolArtwork.Icon(label ?? key[(key.LastIndexOf(':') + 1)..].Replace('_', ' '), key);
        return Load(ThemeSet, key) ?? Load(ThemeSet, label);
    }

    /// <summary>The first visible text of a button's content, looking into panels and decorators.</summary>
    internal static string? ContentLabel(object? content) => content switch
    {
        string text => text,
        TextBlock block => block.Text,
        ContentControl control => ContentLabel(control.Content),
        Decorator decorator => ContentLabel(decorator.Child),
        Panel panel => panel.Children.Cast<object>().Select(ContentLabel)
            .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)),
        _ => null
    };

    internal static ImageSource? LoadCustomIcon(string name) => Load("Custom", name);

    /// <summary>Game art first, then the NoAi tile that this mode builds on.</summary>
    internal static ImageSource? GameArtSource(string title, ImageSource? preferredIcon)
        => AppearancePresets.IsGameSource(preferredIcon) ? preferredIcon
            : Load("PoE2", title) ?? NoAiIcon(title, preferredIcon);

    /// <summary>The caller's icon unless it is an illustration, else the NoAi tile for the title.</summary>
    internal static ImageSource? NoAiIcon(string title, ImageSource? preferredIcon)
        => preferredIcon is not null && !AppearancePresets.IsIllustration(preferredIcon) ? preferredIcon
            : Load("NoAi", title);

    internal static ImageSource MedallionIcon(string title, ImageSource? icon)
    {
        icon = NoAiIcon(title, icon);
        var accent = new SolidColorBrush(AppearancePresets.Accent);
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x1A, 0x16, 0x12)),
            new Pen(accent, 6), new EllipseGeometry(new Point(80, 80), 74, 74)));
        group.Children.Add(new GeometryDrawing(null, new Pen(accent, 1.5), new EllipseGeometry(new Point(80, 80), 64, 64)));
        if (icon is not null) group.Children.Add(new ImageDrawing(icon, new Rect(36, 36, 88, 88)));
        return Frozen(group);
    }

    /// <summary>The theme's own art for the key when it exists, else the icon in an accent ring.</summary>
    internal static ImageSource FrameFeatureIcon(string key, ImageSource icon)
    {
        if (Load(ThemeSet, key) is { } art) return art;
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x18, 0x20, 0x2A)),
            new Pen(new SolidColorBrush(AppearancePresets.Accent), 4), new EllipseGeometry(new Point(64, 64), 60, 60)));
        group.Children.Add(new ImageDrawing(icon, new Rect(22, 22, 84, 84)));
        return Frozen(group);
    }

    /// <summary>
    /// Stands in for an illustration under the NoAi and MultiTool modes. None of the results
    /// count as illustrations, so ImageSourceChanged leaves its own write alone.
    /// </summary>
    internal static ImageSource? ReplacementIcon(Image image)
    {
        string? title = AutomationProperties.GetName(image);
        for (DependencyObject? parent = image; string.IsNullOrWhiteSpace(title) && parent is not null;
             parent = VisualTreeHelper.GetParent(parent))
            if (parent is ButtonBase button) title = ContentLabel(button.Content);
        if (string.IsNullOrWhiteSpace(title))
            title = Path.GetFileNameWithoutExtension((image.Source as BitmapImage)?.UriSource?.OriginalString) ?? image.Name;
        var icon = AppearancePresets.UseMultiToolIcons ? null
            : AppearancePresets.UseGameArtworkIcons ? GameArtSource(title, null) : NoAiIcon(title, null);
        // MultiToolArtwork finds an emblem for any title, so the image is never left blank.
        icon ??= MultiToolArtwork.Icon(title);
        return AppearancePresets.UseMedallionIcons ? MedallionIcon(title, icon) : icon;
    }

    private static BitmapImage? Load(string set, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // Only letters and digits survive, so a name cannot leave its set's folder.
        var relative = Path.Combine(set, Regex.Replace(name, "[^A-Za-z0-9]+", "-").Trim('-') + ".png");
        if (Images.TryGetValue(relative, out var cached)) return cached;
        var path = Path.Combine(Root, relative);
        if (!File.Exists(path)) return null;
        // OnLoad reads the file now, and Freeze lets the one cached instance be shared.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path, UriKind.Absolute);
        image.EndInit();
        image.Freeze();
        return Images[relative] = image;
    }

    private static DrawingImage Frozen(DrawingGroup group)
    {
        group.Freeze();
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
