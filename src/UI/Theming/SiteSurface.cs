/*
 * Builds two frozen background brushes once, in the static constructor. Each is a near-black
 * rectangle overlaid by a warm top-left glow and a bottom-right glow. The multi-tool variant uses
 * a stronger top-left alpha and a faint warm bottom-right glow in place of a blue one. Canvas
 * returns the AppearancePresets surface when IsClean is set, otherwise the original brush.
 */
using System.Windows;
using System.Windows.Media;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Creates the near-black site surface with soft radial colour glows.
/// </summary>
internal static class SiteSurface
{
    private static readonly Brush Original;
    internal static readonly Brush MultiToolCanvas;

    internal static Brush OriginalCanvas => Original;
    public static Brush Canvas => AppearancePresets.IsClean ?
        AppearancePresets.Surface : Original;

    static SiteSurface()
    {
        Original = Create(false);
        MultiToolCanvas = Create(true);
    }

    private static Brush Create(bool multiTool = false)
    {
        var group = new DrawingGroup();
        // These bounds only fix the drawing's proportions; Stretch.Fill scales the brush to
        // whatever area it paints.
        var bounds = new Rect(0, 0, 1600, 1000);
        using (var context = group.Open())
        {
            context.DrawRectangle(new SolidColorBrush(Color.FromRgb(7, 7, 7)),
                                  null, bounds);
            var topLeftGlow = new RadialGradientBrush(
                Color.FromArgb(multiTool ? (byte)76 : (byte)68, 164, 112, 32), Colors.Transparent)
            { Center = new Point(.15, .15), GradientOrigin = new Point(.15, .15),
              RadiusX = .45, RadiusY = .65 };
            var bottomRightGlow = new RadialGradientBrush(
                multiTool ? Color.FromArgb(28, 157, 111, 41)
                          : Color.FromArgb(52, 41, 99, 174), Colors.Transparent)
            { Center = new Point(.94, .94), GradientOrigin = new Point(.94, .94),
              RadiusX = .54, RadiusY = .65 };
            // The glows are drawn after the base rectangle so their translucent colours blend over
            // the dark fill.
            context.DrawRectangle(topLeftGlow, null, bounds);
            context.DrawRectangle(bottomRightGlow, null, bounds);
        }
        var brush = new DrawingBrush(group) { Stretch = Stretch.Fill };
        // Freezing makes the brush immutable and usable from any thread, so the shared static
        // instances can be reused everywhere.
        brush.Freeze();
        return brush;
    }
}
