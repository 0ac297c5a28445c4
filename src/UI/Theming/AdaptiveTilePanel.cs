/*
 * Measure and arrange each recompute the column count and tile width from the width they receive,
 * so the two passes agree while that width is unchanged. Visible children fill rows left to right,
 * and the last row may hold fewer tiles. Each row is as tall as its tallest child, and Gap
 * separates rows. Hidden children still take a slot; only Collapsed ones are skipped.
 */
using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// When adaptive and given a finite width, lays out the visible children as
/// equal-width tiles in rows; otherwise falls back to the WrapPanel layout.
/// </summary>
public sealed class AdaptiveTilePanel : WrapPanel
{
    public static readonly DependencyProperty IsAdaptiveProperty = DependencyProperty.Register(nameof(IsAdaptive), typeof(bool), typeof(AdaptiveTilePanel), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));
    /// <summary>
    /// Validation keeps this value finite and positive, so the divisor in Columns is never zero.
    /// </summary>
    public static readonly DependencyProperty MinimumTileWidthProperty = DependencyProperty.Register(nameof(MinimumTileWidth), typeof(double), typeof(AdaptiveTilePanel), new FrameworkPropertyMetadata(300d, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is double d && double.IsFinite(d) && d > 0);
    /// <summary>
    /// The default, infinity, means tiles are never capped and always fill their share of the row.
    /// </summary>
    public static readonly DependencyProperty MaximumTileWidthProperty = DependencyProperty.Register(nameof(MaximumTileWidth), typeof(double), typeof(AdaptiveTilePanel), new FrameworkPropertyMetadata(double.PositiveInfinity, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is double d && d > 0 && !double.IsNaN(d));
    public static readonly DependencyProperty MaximumColumnsProperty = DependencyProperty.Register(nameof(MaximumColumns), typeof(int), typeof(AdaptiveTilePanel), new FrameworkPropertyMetadata(int.MaxValue, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is int count && count > 0);
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(nameof(Gap), typeof(double), typeof(AdaptiveTilePanel), new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure), value => value is double d && double.IsFinite(d) && d >= 0);
    public double MaximumTileWidth { get => (double)GetValue(MaximumTileWidthProperty); set => SetValue(MaximumTileWidthProperty, value); }
    public int MaximumColumns { get => (int)GetValue(MaximumColumnsProperty); set => SetValue(MaximumColumnsProperty, value); }
    public bool IsAdaptive { get => (bool)GetValue(IsAdaptiveProperty); set => SetValue(IsAdaptiveProperty, value); }
    public double MinimumTileWidth { get => (double)GetValue(MinimumTileWidthProperty); set => SetValue(MinimumTileWidthProperty, value); }
    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    /// <summary>
    /// Centres each row horizontally within the available width.
    /// </summary>
    public bool CenterRows { get; init; }
    private UIElement[] Cards()
        => InternalChildren.Cast<UIElement>().Where(x => x.Visibility != Visibility.Collapsed).ToArray();
    /// <summary>
    /// Counts how many tiles fit at the minimum width, allowing one Gap per tile. For example,
    /// width 1000, gap 12 and minimum 300 give floor(1012/312) = 3. The result is at least 1 and at
    /// most both the child count and MaximumColumns. Clamping to int.MaxValue before the cast
    /// prevents overflow.
    /// </summary>
    private int Columns(double width, int count)
        => Math.Min(Math.Min(count, MaximumColumns), Math.Max(1, (int)Math.Min(int.MaxValue, Math.Floor((width + Gap) / (MinimumTileWidth + Gap)))));
    protected override Size MeasureOverride(Size availableSize)
    {
        if (!IsAdaptive || !double.IsFinite(availableSize.Width)) return base.MeasureOverride(availableSize);
        var cards = Cards();
        if (cards.Length == 0) return new();
        var columns = Columns(availableSize.Width, cards.Length);
        // The width left after the gaps is split evenly, capped by MaximumTileWidth and floored at
        // 0 when the gaps alone exceed it. With 3 columns in 1000 this gives (1000-24)/3 ≈ 325.3.
        var width = Math.Min(MaximumTileWidth, Math.Max(0, (availableSize.Width - Gap * (columns - 1)) / columns));
        // An infinite height lets each card report its natural height at the tile width.
        foreach (var card in cards) card.Measure(new Size(width, double.PositiveInfinity));
        var height = 0d;
        for (var start = 0; start < cards.Length; start += columns) {
            if (start > 0) height += Gap;
            height += cards.Skip(start).Take(columns).Max(x => x.DesiredSize.Height);
        }
        // Reports the whole available width rather than the used row width, so the panel fills its
        // slot horizontally.
        return new(availableSize.Width, height);
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (!IsAdaptive || !double.IsFinite(finalSize.Width)) return base.ArrangeOverride(finalSize);
        var cards = Cards();
        if (cards.Length == 0) return finalSize;
        var columns = Columns(finalSize.Width, cards.Length);
        var width = Math.Min(MaximumTileWidth, Math.Max(0, (finalSize.Width - Gap * (columns - 1)) / columns));
        var y = 0d;
        for (var start = 0; start < cards.Length; start += columns) {
            var rowCount = Math.Min(columns, cards.Length - start);
            var height = cards.Skip(start).Take(rowCount).Max(x => x.DesiredSize.Height);
            var rowWidth = rowCount * width + (rowCount - 1) * Gap;
            // Centring changes anything only when tiles are capped narrower than their share, or
            // in a short last row; otherwise a full row's width already equals finalSize.Width.
            var x = CenterRows ? Math.Max(0, (finalSize.Width - rowWidth) / 2) : 0d;
            for (var offset = 0; offset < rowCount; offset++)
                cards[start + offset].Arrange(new(x + offset * (width + Gap), y, width, height));
            // The Gap added after the last row has no effect, because y is not read again.
            y += height + Gap;
        }
        return finalSize;
    }
}
