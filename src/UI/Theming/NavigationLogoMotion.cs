/*
 * Tints a vector logo with a shared brush that fades to a highlight color while its nearest
 * enclosing Button is hovered or holds keyboard focus, and back when it is not. Enabling the
 * attached property creates one State per Path. That State hooks the button when the path is
 * loaded and visible, and unhooks when it is unloaded or hidden. Each hover or focus change goes
 * through Update, which sets the brush's base color and may lay a short color animation over it.
 */
namespace PoE2Tool.UI.Theming;

using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;

public static class NavigationLogoMotion
{
    /// <summary>
    /// The weak table ties each State to its Path's lifetime, and GetValue creates at most one
    /// State per path, so enabling again adds no duplicate handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Path, State> States = [];
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached("IsEnabled",
        typeof(bool), typeof(NavigationLogoMotion), new PropertyMetadata(false, Changed));
    public static bool GetIsEnabled(DependencyObject target) => (bool)target.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject target, bool value) => target.SetValue(IsEnabledProperty, value);
    private static void Changed(DependencyObject target, DependencyPropertyChangedEventArgs args)
    {
        // Only a true value on a Path acts; other targets and false values do nothing here.
        if (target is Path path && (bool)args.NewValue)
            States.GetValue(path, static p => new State(p));
    }
    private sealed class State
    {
        private readonly Path path;
        private readonly SolidColorBrush tint;
        private Button? button;
        private AnimationClock? clock;
        private bool hovered;

        public State(Path owner)
        {
            path = owner;
            tint = new SolidColorBrush(Colors.White);
            path.Loaded += (_, _) => Start();
            path.Unloaded += (_, _) => Stop();
            path.IsVisibleChanged += (_, _) => { if (path.IsVisible) Start(); else Stop(); };
            // Loaded has already fired for a path that is loaded when enabled, so Start is called
            // directly.
            if (path.IsLoaded) Start();
        }
        private void Start()
        {
            // A non-null button means handlers are already attached; returning here stops a second
            // Loaded or visibility change from subscribing twice.
            if (button is not null || !path.IsVisible) return;
            DependencyObject? current = path;
            // Walks up the visual tree to the closest Button ancestor; with none, nothing is
            // hooked until the next Loaded or visibility change retries.
            while (current is not null && current is not Button)
                current = VisualTreeHelper.GetParent(current);
            if (current is not Button owner) return;
            button = owner;
            // Replaces the path's fill with the brush this State animates.
            path.Fill = tint;
            button.MouseEnter += Enter;
            button.MouseLeave += Leave;
            button.IsKeyboardFocusWithinChanged += FocusChanged;
            SystemParameters.StaticPropertyChanged += PreferenceChanged;
            Update(button.IsMouseOver || button.IsKeyboardFocusWithin);
        }
        private void Enter(object? sender, MouseEventArgs args) => Update(true);
        /// <summary>
        /// Leaving with the mouse keeps the highlight while keyboard focus is still inside the
        /// button.
        /// </summary>
        private void Leave(object? sender, MouseEventArgs args) => Update(button?.IsKeyboardFocusWithin == true);
        private void FocusChanged(object? sender, DependencyPropertyChangedEventArgs args) =>
            Update(button?.IsMouseOver == true || button?.IsKeyboardFocusWithin == true);
        private void PreferenceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Re-runs Update with the current state, so a changed client-area animation setting
            // takes effect on the next transition.
            if (args.PropertyName == "ClientAreaAnimation") Update(hovered);
        }
        private void Update(bool highlight)
        {
            hovered = highlight;
            // Reading Color while a clock is applied yields the animated value, so a reversal
            // starts from the current mid-fade color rather than jumping.
            var from = tint.Color;
            RemoveClock();
            var to = highlight ? Color.FromRgb(0xF0, 0xD2, 0x8A) : Colors.White;
            // The base value is set to the target first, so it shows at once when no animation
            // follows and stays after a FillBehavior.Stop animation ends.
            tint.Color = to;
            if (!ClassicMotion.Enabled || from == to) return;
            var animation = new ColorAnimation(from, to, TimeSpan.FromMilliseconds(150))
            { FillBehavior = FillBehavior.Stop };
            var next = animation.CreateClock();
            clock = next;
            // A newer Update may have replaced the clock; only the clock that is still current
            // removes itself.
            next.Completed += (_, _) => { if (clock == next) RemoveClock(); };
            tint.ApplyAnimationClock(SolidColorBrush.ColorProperty, next);
        }
        private void RemoveClock() { clock?.Controller?.Remove(); clock = null; }
        private void Stop()
        {
            RemoveClock();
            if (button is null) return;
            button.MouseEnter -= Enter;
            button.MouseLeave -= Leave;
            button.IsKeyboardFocusWithinChanged -= FocusChanged;
            SystemParameters.StaticPropertyChanged -= PreferenceChanged;
            // Resets to the resting state so a later Start begins cleanly.
            button = null; hovered = false; tint.Color = Colors.White;
        }
    }
}
