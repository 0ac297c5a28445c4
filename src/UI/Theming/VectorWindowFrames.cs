/*
 * Draws vector window-frame artwork for three frame styles onto a WPF DrawingContext and caches
 * full-size preview bitmaps of it. Draw is the single entry point. It draws nothing at tiny sizes,
 * sends the two MultiTool styles to DrawMultiTool with a branded flag, and paints every other
 * style with the runic look. Preview renders Draw once per style into a 1024×768 bitmap and keeps
 * it in a static cache, so later calls for that style return the same frozen image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.Theming;

internal static class VectorWindowFrames
{
    /// <summary>
    /// Filled lazily by Preview and never cleared here, so each style is rendered at most once per
    /// process.
    /// </summary>
    private static readonly Dictionary<WindowFrameStyle, BitmapSource> Previews = new();

    /// <summary>
    /// Draw itself does not consult this; any style other than the two MultiTool values falls
    /// through to the runic drawing.
    /// </summary>
    internal static bool Supports(WindowFrameStyle style) => style == WindowFrameStyle.Runic || style is WindowFrameStyle.MultiTool or WindowFrameStyle.MultiToolBrand;

    internal static BitmapSource Preview(WindowFrameStyle style)
    {
        if (Previews.TryGetValue(style, out var preview))
            return preview;

        var visual = new DrawingVisual();
        // The context must be closed, here by the using block, before the visual's content is
        // committed, so Render has to come after this block.
        using (var dc = visual.RenderOpen())
            Draw(dc, new Size(1024, 768), style);
        var target = new RenderTargetBitmap(1024, 768, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        // Freezing makes the bitmap immutable, so the one cached instance can be shared, including
        // across threads.
        target.Freeze();
        // The assignment expression stores the bitmap in the cache and returns it in one step.
        return Previews[style] = target;
    }

    internal static void Draw(DrawingContext dc, Size size, WindowFrameStyle style)
    {
        // Sizes under 40 on either axis draw nothing. This also keeps the inset rectangles below
        // (size minus 10 or 18) at a positive width and height, since Rect rejects negative sizes.
        if (size.Width < 40 || size.Height < 40)
            return;

        if (style is WindowFrameStyle.MultiTool or WindowFrameStyle.MultiToolBrand)
        {
            DrawMultiTool(dc, size, style == WindowFrameStyle.MultiToolBrand);
            return;
        }

        var line = Color.FromRgb(209, 170, 106);
        var brush = new SolidColorBrush(line);
        var fine = new SolidColorBrush(Color.FromArgb(150, line.R, line.G, line.B));
        var gradient = new LinearGradientBrush(Color.FromRgb(34, 32, 29), Color.FromRgb(9, 11, 13), 90);

        // The wide black stroke goes first and the thin gold stroke over the same rectangle
        // second, so the gold line sits on a dark band; swapping the order would hide the gold.
        dc.DrawRectangle(null, new Pen(Brushes.Black, 7), new Rect(5, 5, size.Width - 10, size.Height - 10));
        dc.DrawRectangle(null, new Pen(brush, 1.4), new Rect(5, 5, size.Width - 10, size.Height - 10));
        dc.DrawRectangle(null, new Pen(fine, .7), new Rect(9, 9, size.Width - 18, size.Height - 18));

        // Each tuple holds a translation to one window corner and a rotation, so the path drawn
        // for the top-left is turned into place. Example at the top-right with 90°: local point
        // (3,36) rotates to (-36,3), then shifts to (Width-36,3), so the piece still points
        // inward.
        foreach (var corner in new[] { (0d, 0d, 0d), (size.Width, 0d, 90d), (size.Width, size.Height, 180d), (0d, size.Height, 270d) })
        {
            dc.PushTransform(new TranslateTransform(corner.Item1, corner.Item2));
            dc.PushTransform(new RotateTransform(corner.Item3));
            dc.DrawGeometry(gradient, new Pen(brush, 1.2), Geometry.Parse("M3,36 L3,3 L36,3 L29,10 L12,10 L12,29 Z M17,17 L25,17 L25,25 L17,25 Z M9,36 L9,43 M36,9 L43,9"));
            dc.DrawGeometry(brush, new Pen(Brushes.Black, .6), Geometry.Parse("M9,3 L15,9 L9,15 L3,9 Z"));
            // Two pops match the two pushes; leaving one would carry that transform into the next
            // iteration and every later draw.
            dc.Pop();
            dc.Pop();
        }

        // Ornaments sit at each edge midpoint, 5 pixels in, rotated so the same shape faces inward
        // on all four edges.
        foreach (var side in new[] { (size.Width / 2, 5d, 0d), (size.Width - 5, size.Height / 2, 90d), (size.Width / 2, size.Height - 5, 180d), (5d, size.Height / 2, 270d) })
        {
            dc.PushTransform(new TranslateTransform(side.Item1, side.Item2));
            dc.PushTransform(new RotateTransform(side.Item3));
            dc.DrawGeometry(gradient, new Pen(brush, 1), Geometry.Parse("M-20,0 L-8,-3 L0,-4 L8,-3 L20,0 L8,3 L0,10 L-8,3 Z"));
            dc.DrawGeometry(brush, null, Geometry.Parse("M0,-2 L4,2 L0,7 L-4,2 Z"));
            dc.Pop();
            dc.Pop();
        }
    }

    private static void DrawMultiTool(DrawingContext dc, Size size, bool branded)
    {
        // The branded flag picks between two palettes for these brushes; the polished brush is the
        // same in both.
        var black = new SolidColorBrush(branded ? Color.FromRgb(10, 10, 12) : Color.FromRgb(8, 12, 21));
        var gold = new SolidColorBrush(branded ? Color.FromRgb(124, 98, 58) : Color.FromRgb(73, 92, 124));
        var scarlet = new SolidColorBrush(branded ? Color.FromRgb(153, 25, 32) : Color.FromRgb(92, 207, 219));
        var polished = new SolidColorBrush(Color.FromRgb(224, 184, 104));
        var highlight = new SolidColorBrush(branded ? Color.FromRgb(251, 219, 153) : Color.FromRgb(205, 242, 247));
        var gradient = new LinearGradientBrush(branded ? Color.FromRgb(64, 60, 59) : Color.FromRgb(46, 62, 88), branded ? Color.FromRgb(19, 18, 20) : Color.FromRgb(12, 18, 29), 90);

        dc.DrawRoundedRectangle(null, new Pen(black, 7), new Rect(5, 5, size.Width - 10, size.Height - 10), 9, 9);
        dc.DrawRoundedRectangle(null, new Pen(gold, 1.3), new Rect(5, 5, size.Width - 10, size.Height - 10), 9, 9);
        dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(branded ? Color.FromArgb(110, 159, 32, 38) : Color.FromArgb(110, 92, 207, 219)), .6), new Rect(9, 9, size.Width - 18, size.Height - 18), 5, 5);

        // This uses the same corner rotation as Draw, with larger layered pieces painted back to
        // front: gradient plate, accent strip, polished stud, highlight, then gold bars.
        foreach (var corner in new[] { (0d, 0d, 0d), (size.Width, 0d, 90d), (size.Width, size.Height, 180d), (0d, size.Height, 270d) })
        {
            dc.PushTransform(new TranslateTransform(corner.Item1, corner.Item2));
            dc.PushTransform(new RotateTransform(corner.Item3));
            dc.DrawGeometry(gradient, new Pen(black, 2), Geometry.Parse("M3,53 L3,13 13,3 53,3 43,12 22,12 12,22 12,43 Z"));
            dc.DrawGeometry(scarlet, null, Geometry.Parse("M8,37 L8,17 17,8 37,8 30,12 20,12 12,20 12,30 Z"));
            dc.DrawGeometry(polished, new Pen(black, 1), Geometry.Parse("M17,17 L26,20 20,26 12,23 Z"));
            dc.DrawGeometry(highlight, null, Geometry.Parse("M17,18 L22,20 16,22 Z"));
            dc.DrawGeometry(gold, null, Geometry.Parse("M29,7 L55,7 46,11 29,11 Z M7,29 L11,29 11,46 7,55 Z"));
            dc.Pop();
            dc.Pop();
        }

        // Only the top and bottom edges get ornaments here; the 180° turn makes the bottom one
        // face inward.
        foreach (var side in new[] { (size.Width / 2, 5d, 0d), (size.Width / 2, size.Height - 5, 180d) })
        {
            dc.PushTransform(new TranslateTransform(side.Item1, side.Item2));
            dc.PushTransform(new RotateTransform(side.Item3));
            dc.DrawGeometry(gradient, new Pen(gold, 1), Geometry.Parse("M-35,0 L-18,-2 -8,-3 0,-4 8,-3 18,-2 35,0 18,4 8,4 0,12 -8,4 -18,4 Z"));
            dc.DrawGeometry(scarlet, new Pen(black, 1), Geometry.Parse("M0,-2 L6,3 0,10 -6,3 Z"));
            dc.DrawGeometry(highlight, null, Geometry.Parse("M0,-1 L0,7 -4,3 Z"));
            dc.Pop();
            dc.Pop();
        }
    }
}
