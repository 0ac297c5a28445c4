/*
 * Lays children out left to right and starts a new row when the next child would pass the
 * available width. Each row is as tall as its tallest child. Measure and arrange share one pass,
 * and only the arrange call places the children.
 */
using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

public sealed class WrappingStackPanel : StackPanel
{
    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in InternalChildren)
        {
            // Children are measured with unbounded height, so each one reports its natural height.
            child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
        }
        return Layout(availableSize.Width, false);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        Layout(finalSize.Width, true);
        return finalSize;
    }

    private Size Layout(double availableWidth, bool arrange)
    {
        double x = 0, y = 0, rowHeight = 0, widest = 0;
        foreach (UIElement child in InternalChildren)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            var size = child.DesiredSize;
            // The x > 0 check keeps a child wider than the row on its own row rather than leaving
            // an empty row. At width 100, children 60 and 60 land on two rows, the second at the
            // first row's height.
            if (x > 0 && x + size.Width > availableWidth)
            {
                widest = Math.Max(widest, x);
                y += rowHeight;
                x = rowHeight = 0;
            }
            if (arrange)
            {
                child.Arrange(new Rect(x, y, size.Width, size.Height));
            }
            x += size.Width;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return new Size(Math.Max(widest, x), y + rowHeight);
    }
}
