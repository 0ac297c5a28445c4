/*
 * Makes a button stretch across its available width and keeps its height at 16:9 of that width by
 * binding Height to the button's own ActualWidth through one shared converter. Apply first resets
 * size limits, padding and alignment. It adds the binding only when the current Height binding
 * does not already use that converter, so repeated calls do not rebind.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace PoE2Tool.UI.Theming;

public static class GameArtworkLayout
{
    private static readonly IValueConverter Ratio = new AspectRatio();

    public static void Apply(Button button)
    {
        button.Width = double.NaN;
        button.MaxWidth = double.PositiveInfinity;
        button.MinWidth = button.MinHeight = 0;
        button.Padding = new(0);
        button.Margin = new(3);
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.VerticalContentAlignment = VerticalAlignment.Stretch;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.ClipToBounds = true;
        if (!ReferenceEquals(BindingOperations.GetBinding(button, FrameworkElement.HeightProperty)?.Converter, Ratio))
            button.SetBinding(FrameworkElement.HeightProperty, new Binding(nameof(FrameworkElement.ActualWidth)) { Source = button, Converter = Ratio });
    }

    private sealed class AspectRatio : IValueConverter
    {
        /// <summary>
        /// For example, a width of 320 gives round(320 × 9 / 16) = 180. Any width that rounds to 0
        /// still gives 1, and a non-double value leaves Height unset.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is double width ? Math.Max(1, Math.Round(width * 9d / 16d)) : DependencyProperty.UnsetValue;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => Binding.DoNothing;
    }
}
