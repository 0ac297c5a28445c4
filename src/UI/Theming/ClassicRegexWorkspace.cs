/*
 * Swaps a bordered scroll-and-stack layout for a grid while the Classic theme is active, and puts
 * it back otherwise. Setting the flag on a Border creates one Layout for it, which starts
 * listening for theme changes when the border loads and stops when it unloads. Each theme change
 * either converts the layout or restores it.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

public static class ClassicRegexWorkspace
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ClassicRegexWorkspace),
            new PropertyMetadata(false, Configure));

    /// <summary>
    /// One Layout per border, held weakly, so setting the flag again reuses the same instance.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, Layout> layouts = new();

    public static void SetEnabled(DependencyObject target, bool value) => target.SetValue(EnabledProperty, value);
    public static bool GetEnabled(DependencyObject target) => (bool)target.GetValue(EnabledProperty);

    /// <summary>
    /// Start the layout on Loaded and stop it on Unloaded; start it at once
    /// when the flag is enabled after the border has already loaded.
    /// </summary>
    private static void Configure(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        if (target is not Border border || !(bool)args.NewValue) return;
        var layout = layouts.GetValue(border, static b => new Layout(b));
        border.Loaded += (_, _) => layout.Start();
        border.Unloaded += (_, _) => layout.Stop();
        if (border.IsLoaded) layout.Start();
    }

    private sealed class Layout(Border border)
    {
        private Border? host = border;
        private ScrollViewer? original;
        private StackPanel? stack;
        private Grid? workspace;
        private bool listening;

        public void Start()
        {
            // Repeated Loaded events or an immediate start would otherwise subscribe Apply to
            // Changed more than once.
            if (listening) return;
            listening = true;
            ApplicationThemeService.Changed += Apply;
            Apply(ApplicationThemeService.Current);
        }

        public void Stop()
        {
            ApplicationThemeService.Changed -= Apply;
            listening = false;
            Restore();
        }

        private void Apply(ApplicationTheme theme)
        {
            if (theme != ApplicationTheme.Classic) { Restore(); return; }
            // Converts only once, and only when the border holds a ScrollViewer whose content is a
            // StackPanel. The panel is emptied before its children are moved, keeping their order.
            // Index 2 gets the star row: with four children the rows are Auto, Auto, Star, Auto.
            if (workspace is null && host?.Child is ScrollViewer scroll
                                  && scroll.Content is StackPanel panel) { original = scroll; stack = panel; workspace = new() { Margin = panel.Margin }; var children = panel.Children.Cast<UIElement>().ToArray(); panel.Children.Clear(); for (var i = 0; i < children.Length; i++) { workspace.RowDefinitions.Add(new RowDefinition { Height = i == 2 ? new GridLength(1d, GridUnitType.Star) : GridLength.Auto }); Grid.SetRow(children[i], i); workspace.Children.Add(children[i]); } host.Child = workspace; }
        }

        private void Restore()
        {
            // Nothing was converted, so a restore on a non-Classic theme or a second Stop does
            // nothing.
            if (workspace is null || stack is null) return;
            var children = workspace.Children.Cast<UIElement>().ToArray();
            workspace.Children.Clear();
            // Clearing the row index set during conversion leaves no Grid value on the child once
            // it is back in the stack panel.
            foreach (var child in children) { child.ClearValue(Grid.RowProperty); stack.Children.Add(child); }
            host!.Child = original;
            // Clearing these fields lets a later Apply build a fresh grid.
            workspace = null; original = null; stack = null;
        }
    }
}
