/*
 * Lays out exactly two children, navigation first and search second, side by side and centred.
 * Measure first asks each child for its unconstrained width and caches it. Fit then shrinks the
 * two widths when the available width is too small. Arrange reuses those cached widths, so it
 * depends on a prior Measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

// Keeps the navigation's actual width on wide displays, but gives the optional
// search field priority when its left edge would otherwise cross that border.
public sealed class MainNavigationHeader : Panel
{
    private const double Gap = 8;
    private const double NavigationHeight = 44;
    private const double SearchFieldWidth = 200;

    private double _navigationWidth;
    private double _searchWidth;

    protected override Size MeasureOverride(Size availableSize)
    {
        // With any child count other than two, nothing is measured and the panel asks for zero
        // size.
        if (InternalChildren.Count != 2) return new Size();
        var navigation = InternalChildren[0];
        var search = InternalChildren[1];
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        navigation.Measure(infinite);
        search.Measure(infinite);
        _navigationWidth = navigation.DesiredSize.Width;
        _searchWidth = search.DesiredSize.Width;

        var (navigationWidth, searchWidth, gap) = Fit(availableSize.Width);
        navigation.Measure(new Size(navigationWidth, double.PositiveInfinity));
        search.Measure(new Size(searchWidth, double.PositiveInfinity));
        return new Size(navigationWidth + gap + searchWidth,
            Math.Max(NavigationHeight, Math.Max(navigation.DesiredSize.Height, search.DesiredSize.Height)));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count != 2) return finalSize;
        var (navigationWidth, searchWidth, gap) = Fit(finalSize.Width);
        var x = (finalSize.Width - navigationWidth - gap - searchWidth) / 2;
        var navigation = InternalChildren[0];
        var search = InternalChildren[1];
        var navigationContent = ContentHeight(navigation);
        var searchContent = ContentHeight(search);
        var content = Math.Max(navigationContent, searchContent);
        // A horizontal scrollbar's 8 pixels are left out of the content height, so the children
        // centre on their content and the bar hangs below. For example, a 52-high ScrollViewer
        // with its bar showing centres like a 44-high one.
        var extra = Math.Max(navigation.DesiredSize.Height - navigationContent, search.DesiredSize.Height - searchContent);
        var y = (finalSize.Height - content - extra) / 2;
        navigation.Arrange(new Rect(x, y + (content - navigationContent) / 2, navigationWidth, navigation.DesiredSize.Height));
        search.Arrange(new Rect(x + navigationWidth + gap, y + (content - searchContent) / 2, searchWidth, search.DesiredSize.Height));
        return finalSize;
    }

    private static double ContentHeight(UIElement child) =>
        child is ScrollViewer { ComputedHorizontalScrollBarVisibility: Visibility.Visible }
            ? child.DesiredSize.Height - 8
            : child.DesiredSize.Height;

    private (double NavigationWidth, double SearchWidth, double Gap) Fit(double width)
    {
        // The gap is used only when both children have width, and it is never wider than the whole
        // panel.
        var gap = _navigationWidth > 0 && _searchWidth > 0 ? Math.Min(Gap, width) : 0;
        if (_navigationWidth + _searchWidth + gap <= width) return (_navigationWidth, _searchWidth, gap);
        var contentWidth = width - gap;
        // Worked example: width 300 with natural widths 250 and 200 gives a gap of 8 and a
        // contentWidth of 292. Clamping 92 to the range 40 to 100 gives navigation 92, and search
        // keeps 200. At width 200 the navigation drops to its floor of 40 and search gets 152.
        var navigationMinimum = Math.Min(40, contentWidth / 2);
        var navigationMaximum = Math.Min(100, contentWidth / 2);
        var navigationWidth = Math.Min(_navigationWidth,
            Math.Clamp(contentWidth - SearchFieldWidth, navigationMinimum, navigationMaximum));
        var searchWidth = Math.Min(_searchWidth, contentWidth - navigationWidth);
        // Navigation takes back whatever width a narrow search field did not need, but it never
        // grows past its natural width.
        return (Math.Min(_navigationWidth, contentWidth - searchWidth), searchWidth, gap);
    }
}
