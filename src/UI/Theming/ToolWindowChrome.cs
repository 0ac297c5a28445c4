/*
 * Moves caption controls from inside a window's content into the root grid and pins them to the
 * content's top-right corner. The root grid is either the window content itself or the child of a
 * Border that is the content. A panel flagged as a caption group is moved on load and leaves a
 * placeholder Border in its old slot so the original layout keeps its space; a button flagged as
 * close button is moved the same way and drawn above the group. Each moved element spans the whole
 * root grid, and its margin is recomputed from the root's offset within the content whenever the
 * root resizes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

public static class ToolWindowChrome
{
    public static readonly DependencyProperty IsCloseButtonProperty = DependencyProperty.RegisterAttached(
        "IsCloseButton",
        typeof(bool),
        typeof(ToolWindowChrome),
        new PropertyMetadata(false, Changed));

    public static readonly DependencyProperty IsCaptionGroupProperty = DependencyProperty.RegisterAttached(
        "IsCaptionGroup",
        typeof(bool),
        typeof(ToolWindowChrome),
        new PropertyMetadata(false, GroupChanged));

    public static void SetIsCloseButton(DependencyObject target, bool value) => target.SetValue(IsCloseButtonProperty, value);

    public static bool GetIsCloseButton(DependencyObject target) => (bool)target.GetValue(IsCloseButtonProperty);

    public static void SetIsCaptionGroup(DependencyObject target, bool value) => target.SetValue(IsCaptionGroupProperty, value);

    public static bool GetIsCaptionGroup(DependencyObject target) => (bool)target.GetValue(IsCaptionGroupProperty);

    /// <summary>
    /// Acts only when the flag becomes true on a Panel; each such change adds another Loaded
    /// handler, and setting the flag back to false does not undo a move.
    /// </summary>
    private static void GroupChanged(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Panel group || !(bool)args.NewValue)
        {
            return;
        }

        group.Loaded += (_, _) =>
        {
            if (Window.GetWindow(group)?.Content is not FrameworkElement surface)
            {
                return;
            }

            // Once the group sits directly in the root, later Loaded events return here, so the
            // move and the SizeChanged hook happen only once.
            if ((surface as Grid ?? (surface as Border)?.Child as Grid) is not { } root || ReferenceEquals(group.Parent, root))
            {
                return;
            }

            if (group.Parent is not Panel content)
            {
                return;
            }

            // The placeholder takes the group's width through the binding plus a 40-pixel right
            // margin, and ignores hit testing so clicks reach what lies beneath it.
            var fill = new Border
            {
                Margin = new Thickness(0, 0, 40, 0),
                IsHitTestVisible = false
            };
            fill.SetBinding(FrameworkElement.WidthProperty, new System.Windows.Data.Binding("ActualWidth") { Source = group });
            Grid.SetRow(fill, Grid.GetRow(group));
            Grid.SetColumn(fill, Grid.GetColumn(group));
            Grid.SetRowSpan(fill, Grid.GetRowSpan(group));
            Grid.SetColumnSpan(fill, Grid.GetColumnSpan(group));
            // Reinserting at the same index keeps the order of the content panel's other children.
            var index = content.Children.IndexOf(group);
            // An element can have only one logical parent, so it has to leave the content panel
            // before it can join the root grid.
            content.Children.Remove(group);
            content.Children.Insert(index, fill);
            Grid.SetRow(group, 0); Grid.SetColumn(group, 0);
            // A grid with no definitions still has one implicit row and column, and a span must be
            // at least 1, hence the Math.Max.
            Grid.SetRowSpan(group, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(group, Math.Max(1, root.ColumnDefinitions.Count));
            group.HorizontalAlignment = HorizontalAlignment.Right;
            group.VerticalAlignment = VerticalAlignment.Top;
            // 9999 sits below the close button's 10000, so the close button draws on top where the
            // two overlap.
            Panel.SetZIndex(group, 9999);
            root.Children.Add(group);
            foreach (var button in group.Children.OfType<Button>())
            {
                button.Height = 32;
                button.MinHeight = 0;
            }

            // Example: content 800 wide, root at X=10 and 770 wide gives right=20 and a right
            // margin of 20, so the group ends at 760, leaving 40 pixels at the content's right
            // edge; the negative top margin lifts it to the content's top.
            void Place()
            {
                var origin = root.TranslatePoint(new Point(), surface);
                var right = Math.Max(0, surface.ActualWidth - origin.X - root.ActualWidth);
                group.Margin = new Thickness(0, -origin.Y, 40 - right, 0);
            }

            root.SizeChanged += (_, _) => Place();
            Place();
        };
    }

    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Button button || !(bool)args.NewValue)
        {
            return;
        }

        // The flag is checked again in Place because it may have been cleared before the button
        // loaded.
        button.Loaded += (_, _) => Place(button);
    }

    private static void Place(Button button)
    {
        if (!GetIsCloseButton(button))
        {
            return;
        }

        if (Window.GetWindow(button)?.Content is not FrameworkElement surface)
        {
            return;
        }

        var root = surface as Grid ?? (surface as Border)?.Child as Grid;
        if (root is null)
        {
            return;
        }

        // Reparenting and the SizeChanged hook happen only on the first pass; later Loaded events
        // only recompute the margin.
        if (!ReferenceEquals(button.Parent, root))
        {
            if (button.Parent is Panel parent)
            {
                parent.Children.Remove(button);
            }
            else if (button.Parent is Decorator decorator)
            {
                decorator.Child = null;
            }
            else
            {
                // Buttons under any other kind of parent are left in place.
                return;
            }

            // Clearing row and column puts the button in cell 0,0, from which the full span covers
            // the whole root.
            button.ClearValue(Grid.RowProperty);
            button.ClearValue(Grid.ColumnProperty);
            Grid.SetRowSpan(button, Math.Max(1, root.RowDefinitions.Count));
            Grid.SetColumnSpan(button, Math.Max(1, root.ColumnDefinitions.Count));
            button.HorizontalAlignment = HorizontalAlignment.Right;
            button.VerticalAlignment = VerticalAlignment.Top;
            Panel.SetZIndex(button, 10000);
            root.Children.Add(button);
            root.SizeChanged += (_, _) => Place();
        }

        Place();

        void Place()
        {
            var origin = root.TranslatePoint(new Point(), surface);
            var right = Math.Max(0, surface.ActualWidth - origin.X - root.ActualWidth);
            // A right margin of -right pushes the button past the root's right edge to the
            // content's edge; with right=20, its right edge lands at 800.
            button.Margin = new Thickness(0, -origin.Y, -right, 0);
        }
    }
}
