/*
 * Lets a window declare one width pair and one height pair, each written as two numbers for the
 * Classic and Legacy themes, and sizes the window to match the current application theme. Setting
 * either property creates or reuses a State for that window, which parses both pairs, hooks the
 * window and theme-service events once, and applies the sizes right away if the window is already
 * initialized. While the window is loaded and in normal state, resizes are written back into the
 * current theme's slot, so each theme keeps its own size. Clearing both properties unhooks and
 * discards the state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace PoE2Tool.UI.Theming;

public static class ThemeWindowSize
{
    /// <summary>
    /// The value must be null or two comma-separated, finite, positive invariant-culture numbers,
    /// first for Classic and second for Legacy, such as "900,1100"; any other value fails ValidPair
    /// and WPF rejects the set with an ArgumentException.
    /// </summary>
    public static readonly DependencyProperty WidthsProperty = DependencyProperty.RegisterAttached(
        "Widths",
        typeof(string),
        typeof(ThemeWindowSize),
        new PropertyMetadata(null, Changed),
        ValidPair);

    public static readonly DependencyProperty HeightsProperty = DependencyProperty.RegisterAttached(
        "Heights",
        typeof(string),
        typeof(ThemeWindowSize),
        new PropertyMetadata(null, Changed),
        ValidPair);

    /// <summary>
    /// Keys are held weakly, so an entry here does not by itself keep a window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, State> States = new();

    public static string GetWidths(DependencyObject owner) => (string)owner.GetValue(WidthsProperty);

    public static void SetWidths(DependencyObject owner, string value) => owner.SetValue(WidthsProperty, value);

    public static string GetHeights(DependencyObject owner) => (string)owner.GetValue(HeightsProperty);

    public static void SetHeights(DependencyObject owner, string value) => owner.SetValue(HeightsProperty, value);

    /// <summary>
    /// "800,600" passes; "800", "800,0", "800,NaN" and "1,2,3" fail; spaces around each number are
    /// accepted because NumberStyles.Float allows them.
    /// </summary>
    private static bool ValidPair(object? value)
    {
        if (value is null)
        {
            return true;
        }

        if (value is not string text)
        {
            return false;
        }

        var parts = text.Split(',');
        return parts.Length == 2 && parts.All(part =>
            double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var item)
            && double.IsFinite(item)
            && item > 0);
    }

    /// <summary>
    /// Parse cannot fail here because ValidPair has already accepted the string; a null pair gives
    /// an empty dictionary, which turns off both applying and remembering for that dimension.
    /// </summary>
    private static Dictionary<ApplicationTheme, double> ReadPair(string? pair)
    {
        if (pair is null)
        {
            return new Dictionary<ApplicationTheme, double>();
        }

        var parts = pair.Split(',').Select(part => double.Parse(part, CultureInfo.InvariantCulture)).ToArray();
        return new Dictionary<ApplicationTheme, double>
        {
            [ApplicationTheme.Classic] = parts[0],
            [ApplicationTheme.Legacy] = parts[1]
        };
    }

    private static void Changed(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not Window window)
        {
            return;
        }

        var state = States.GetValue(window, key => new State(key));
        state.Configure(args.Property);
        // Once both properties are null, the state is unhooked and removed, so a later set starts
        // with a fresh State.
        if (GetWidths(window) is null && GetHeights(window) is null)
        {
            state.Detach();
            States.Remove(window);
        }
    }

    private sealed class State
    {
        private readonly Window window;
        private Dictionary<ApplicationTheme, double> widths = new();
        private Dictionary<ApplicationTheme, double> heights = new();
        private bool applying;
        private bool attached;
        /// <summary>
        /// Remember compares this with the service's current theme, so a resize that arrives after
        /// a theme switch but before Apply has run is not stored under the wrong theme.
        /// </summary>
        private ApplicationTheme activeTheme = ApplicationThemeService.Current;

        internal State(Window owner)
        {
            window = owner;
        }

        /// <summary>
        /// Only the changed property is re-parsed, which resets that dimension to its declared pair
        /// and drops sizes remembered for it; the other dimension keeps its remembered values.
        /// </summary>
        internal void Configure(DependencyProperty property)
        {
            if (ReferenceEquals(property, WidthsProperty))
            {
                widths = ReadPair(GetWidths(window));
            }
            else
            {
                heights = ReadPair(GetHeights(window));
            }

            // Configure runs on every property change, so this flag keeps the handlers from being
            // added twice.
            if (!attached)
            {
                attached = true;
                window.Initialized += Initialized;
                window.Loaded += Loaded;
                window.SizeChanged += Resized;
                window.Closed += Closed;
                ApplicationThemeService.Changed += ThemeChanged;
            }

            // Before initialization, sizing is deferred to the Initialized handler.
            if (window.IsInitialized)
            {
                Apply(ApplicationThemeService.Current);
            }
        }

        private void Initialized(object? sender, EventArgs args) => Apply(ApplicationThemeService.Current);

        private void Loaded(object sender, RoutedEventArgs args) => Remember();

        private void Resized(object sender, SizeChangedEventArgs args) => Remember();

        private void Remember()
        {
            // Records only loaded, normal-state windows whose applied theme is still current; the
            // applying flag covers size changes raised synchronously from inside Apply.
            if (applying || !window.IsLoaded || activeTheme != ApplicationThemeService.Current || window.WindowState != WindowState.Normal)
            {
                return;
            }

            // Width is NaN when unset, which IsFinite filters out; a dimension is stored only when
            // it has a pair.
            if (widths.Count > 0 && double.IsFinite(window.Width))
            {
                widths[activeTheme] = window.Width;
            }

            if (heights.Count > 0 && double.IsFinite(window.Height))
            {
                heights[activeTheme] = window.Height;
            }
        }

        private void ThemeChanged(ApplicationTheme theme) => Apply(theme);

        /// <summary>
        /// SetCurrentValue changes the effective size without replacing a binding or local value; a
        /// theme missing from a dictionary leaves that dimension untouched.
        /// </summary>
        private void Apply(ApplicationTheme theme)
        {
            applying = true;
            try
            {
                activeTheme = theme;
                if (widths.TryGetValue(theme, out var width))
                {
                    window.SetCurrentValue(FrameworkElement.WidthProperty, width);
                }

                if (heights.TryGetValue(theme, out var height))
                {
                    window.SetCurrentValue(FrameworkElement.HeightProperty, height);
                }
            }
            finally
            {
                applying = false;
            }
        }

        private void Closed(object? sender, EventArgs args) => Detach();

        /// <summary>
        /// Runs from Closed and from Changed; the attached flag makes a second call a no-op.
        /// </summary>
        internal void Detach()
        {
            if (!attached)
            {
                return;
            }

            attached = false;
            window.Initialized -= Initialized;
            window.Loaded -= Loaded;
            window.SizeChanged -= Resized;
            window.Closed -= Closed;
            // Removing the theme-service handler stops that event from referencing this State and
            // its window.
            ApplicationThemeService.Changed -= ThemeChanged;
        }
    }
}
