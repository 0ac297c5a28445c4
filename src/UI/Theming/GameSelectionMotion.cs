/*
 * Animates Border elements that carry the attached IsEnabled flag. Under the Legacy theme it runs
 * an endless opacity pulse plus a pulse of the border brush toward PulseColor; under the Classic
 * theme it plays a one-off 160 ms fade-in. Each border gets one State, kept in a weak table. While
 * the border is loaded, State listens to visibility, enabled, window, theme and system
 * animation-preference events, and each of these leads to Refresh, which starts or stops clocks to
 * match the current conditions. Unloading or closing the window drops every subscription and
 * clock, and turning the flag off also detaches Loaded and Unloaded.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PoE2Tool.UI.Theming;

/// <summary>Applies supported game-art selection motion only when paint recipients need it.</summary>
public static class GameSelectionMotion
{
    /// <summary>
    /// State holds a reference to its border, but the table's weak keys still let the border be
    /// collected together with its State.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, State> States = new();

    /// <summary>
    /// Setting true creates or reuses the border's State and attaches it, and setting false
    /// disposes it. Owners that are not a Border are ignored.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(GameSelectionMotion), new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Target colour of the border-brush pulse, cyan by default. A change drops any running colour
    /// clock so the next Refresh restarts it with the new colour.
    /// </summary>
    public static readonly DependencyProperty PulseColorProperty = DependencyProperty.RegisterAttached(
        "PulseColor", typeof(Color), typeof(GameSelectionMotion), new PropertyMetadata(Colors.Cyan, ConfigurationChanged));

    public static bool GetIsEnabled(DependencyObject owner) => (bool)owner.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject owner, bool value) => owner.SetValue(IsEnabledProperty, value);
    public static Color GetPulseColor(DependencyObject owner) => (Color)owner.GetValue(PulseColorProperty);
    public static void SetPulseColor(DependencyObject owner, Color value) => owner.SetValue(PulseColorProperty, value);
    private static void EnabledChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not Border border) return;
        // GetValue creates the State only on the first enable. Attach returns early if already
        // attached, so enabling again does not subscribe twice.
        if ((bool)args.NewValue) States.GetValue(border, key => new State(key)).Attach();
        else if (States.TryGetValue(border, out State? state)) state.Dispose();
    }
    private static void ConfigurationChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is Border border && States.TryGetValue(border, out State? state)) state.ConfigurationChanged();
    }

    /// <summary>
    /// Overrides the system animation preference for one border. It does nothing if the border was
    /// never enabled, because no State exists yet.
    /// </summary>
    internal static void RefreshForPreference(Border owner, bool enabled)
    {
        if (States.TryGetValue(owner, out State? state)) state.RefreshForPreference(enabled);
    }

    private sealed class State
    {
        private readonly Border border;
        private Window? window;
        /// <summary>
        /// Clocks for the opacity pulse, the colour pulse and the one-off reveal. Each is null
        /// whenever that animation is not running.
        /// </summary>
        private AnimationClock? opacityClock, colourClock, revealClock;
        private SolidColorBrush? animatedBrush;
        /// <summary>
        /// attached covers the Loaded/Unloaded handlers, and observing covers the wider
        /// subscriptions made in Start. refreshing blocks Refresh from re-entering itself through
        /// clock callbacks.
        /// </summary>
        private bool attached, observing, refreshing;
        private bool animations;
        /// <summary>
        /// Armed only when observation begins under Classic, so switching to Classic later does not
        /// replay the reveal until the border is loaded again.
        /// </summary>
        private bool revealPending;
        /// <summary>
        /// Set by RefreshForPreference and cleared whenever the system preference changes, so the
        /// system change wins from then on.
        /// </summary>
        private bool? preferenceOverride;

        public State(Border owner) => border = owner;
        internal void Attach()
        {
            if (attached) return;
            attached = true;
            border.Loaded += Loaded;
            border.Unloaded += Unloaded;
            // A border that is already loaded will not raise Loaded again, so observation starts
            // immediately.
            if (border.IsLoaded) Start();
        }
        private void Loaded(object sender, RoutedEventArgs args) => Start();
        private void Unloaded(object sender, RoutedEventArgs args) => StopObserving();

        private void Start()
        {
            if (!observing)
            {
                observing = true;
                // A per-border override, if one was set, takes precedence over the system setting.
                animations = preferenceOverride ?? SystemParameters.ClientAreaAnimation;
                border.IsVisibleChanged += OwnerChanged;
                border.IsEnabledChanged += OwnerChanged;
                ApplicationThemeService.Changed += ThemeChanged;
                SystemParameters.StaticPropertyChanged += PreferenceChanged;
                // The window is read once per Start. Active requires a visible, non-minimised
                // window, so a border without one never animates.
                window = Window.GetWindow(border);
                if (window is not null)
                {
                    window.StateChanged += WindowChanged;
                    window.Closed += WindowClosed;
                }
                revealPending = ApplicationThemeService.Current == ApplicationTheme.Classic;
            }
            Refresh();
        }

        /// <summary>
        /// Every condition must hold at once: observation running, flag on, and the border loaded,
        /// visible and enabled inside a visible, non-minimised window.
        /// </summary>
        private bool Active => observing && GetIsEnabled(border) && border.IsLoaded && border.IsVisible && border.IsEnabled
                               && window is { IsVisible: true, WindowState: not WindowState.Minimized };
        private void OwnerChanged(object sender, DependencyPropertyChangedEventArgs args) => Refresh();
        private void ThemeChanged(ApplicationTheme theme) => Refresh();
        private void WindowChanged(object? sender, EventArgs args) => Refresh();
        private void WindowClosed(object? sender, EventArgs args) => StopObserving();
        private void PreferenceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
            // The system event may arrive on another thread, so the update is queued to the
            // border's dispatcher. A system change also discards any per-border override.
            void Update() { preferenceOverride = null; animations = SystemParameters.ClientAreaAnimation; Refresh(); }
            if (border.Dispatcher.CheckAccess()) Update();
            else border.Dispatcher.BeginInvoke(Update);
        }
        internal void RefreshForPreference(bool enabled) { preferenceOverride = enabled; animations = enabled; Refresh(); }
        internal void ConfigurationChanged()
        {
            // Removing the colour clock raises its RemoveRequested handler, which calls Refresh.
            // Holding refreshing true silences that nested call, so the single Refresh below
            // rebuilds the pulse with the new colour.
            bool wasRefreshing = refreshing;
            refreshing = true;
            StopClock(ref colourClock);
            animatedBrush = null;
            refreshing = wasRefreshing;
            Refresh();
        }

        private void Refresh()
        {
            // Re-entry guard: clock removal callbacks call Refresh while a Refresh is already
            // running, and that nested call returns here.
            if (refreshing) return;
            refreshing = true;
            try
            {
                bool active = Active;
                // Both pulses exist only under Legacy with animations allowed, so any other state
                // tears them down first.
                bool pulseOpacity = active && animations && ApplicationThemeService.Current == ApplicationTheme.Legacy;
                if (!pulseOpacity)
                {
                    StopClock(ref opacityClock);
                    StopClock(ref colourClock);
                    animatedBrush = null;
                }
                // The reveal belongs to Classic only. Leaving those conditions also discards a
                // reveal that is armed but not yet started.
                if (!active || !animations || ApplicationThemeService.Current != ApplicationTheme.Classic)
                {
                    revealPending = false;
                    StopClock(ref revealClock);
                }
                else if (revealPending && revealClock is null && !border.HasAnimatedProperties)
                {
                    // The reveal starts only when no animation already owns the border, so it
                    // never replaces another one.
                    revealPending = false;
                    // Fades from 0.6 to 1 over 160 ms. FillBehavior.Stop returns Opacity to its
                    // base value afterwards.
                    var opacity = new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(160)) { FillBehavior = FillBehavior.Stop };
                    var reveal = (AnimationClock)opacity.CreateClock(true);
                    revealClock = reveal;
                    border.ApplyAnimationClock(UIElement.OpacityProperty, reveal);
                    reveal.Completed += (sender, _) =>
                    {
                        // The field is cleared only if it still holds this clock, and the clock is
                        // then removed from Opacity.
                        if (ReferenceEquals(revealClock, sender)) revealClock = null;
                        reveal.Controller?.Remove();
                    };
                }
                if (!pulseOpacity) return;

                // If another animation is on the border, the opacity pulse is skipped for this
                // pass and can start on a later Refresh.
                if (opacityClock is null && !border.HasAnimatedProperties)
                {
                    // Runs from 0.6 to 1 in 700 ms and back again, so one full cycle takes 1.4 s
                    // and repeats without end.
                    var animation = new DoubleAnimation(.6, 1, TimeSpan.FromMilliseconds(700))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        FillBehavior = FillBehavior.Stop
                    };
                    opacityClock = (AnimationClock)animation.CreateClock(true);
                    border.ApplyAnimationClock(UIElement.OpacityProperty, opacityClock);
                    // The field is cleared only if it still holds this clock. StopClock nulls the
                    // field before removing, so its own removals never match here.
                    opacityClock.RemoveRequested += (sender, _) =>
                    {
                        if (ReferenceEquals(opacityClock, sender)) opacityClock = null;
                        Refresh();
                    };
                }

                // If the current BorderBrush is not the brush being animated, the stale colour
                // clock is dropped before a new one is considered.
                var brush = border.BorderBrush as SolidColorBrush;
                if (!ReferenceEquals(brush, animatedBrush))
                {
                    StopClock(ref colourClock);
                    animatedBrush = null;
                }
                // Frozen brushes cannot take an animation clock, so borders with such a brush get
                // only the opacity pulse.
                if (colourClock is null && brush is not null && !brush.IsFrozen && !brush.HasAnimatedProperties)
                {
                    animatedBrush = brush;
                    // Runs from the brush's current colour to PulseColor and back, 700 ms each
                    // way.
                    var animation = new ColorAnimation(brush.Color, GetPulseColor(border), TimeSpan.FromMilliseconds(700))
                    {
                        AutoReverse = true,
                        RepeatBehavior = RepeatBehavior.Forever,
                        FillBehavior = FillBehavior.Stop
                    };
                    colourClock = (AnimationClock)animation.CreateClock(true);
                    brush.ApplyAnimationClock(SolidColorBrush.ColorProperty, colourClock);
                    colourClock.RemoveRequested += (sender, _) =>
                    {
                        if (ReferenceEquals(colourClock, sender)) colourClock = null;
                        Refresh();
                    };
                }
            }
            finally { refreshing = false; }
        }

        /// <summary>
        /// The field is cleared before removal so that RemoveRequested handlers, which compare the
        /// sender to the field, see no match.
        /// </summary>
        private static void StopClock(ref AnimationClock? clock)
        {
            var current = clock;
            clock = null;
            current?.Controller?.Remove();
        }

        private void StopObserving()
        {
            // Called on Unloaded and on window close. It keeps the Loaded handler, so a later
            // reload calls Start again.
            observing = false;
            revealPending = false;
            StopClock(ref opacityClock);
            StopClock(ref colourClock);
            StopClock(ref revealClock);
            animatedBrush = null;
            border.IsVisibleChanged -= OwnerChanged;
            border.IsEnabledChanged -= OwnerChanged;
            ApplicationThemeService.Changed -= ThemeChanged;
            SystemParameters.StaticPropertyChanged -= PreferenceChanged;
            if (window is not null)
            {
                window.StateChanged -= WindowChanged;
                window.Closed -= WindowClosed;
                window = null;
            }
        }
        /// <summary>
        /// The State stays in the table, so enabling the flag again reattaches this same instance
        /// through Attach.
        /// </summary>
        internal void Dispose()
        {
            StopObserving();
            border.Loaded -= Loaded;
            border.Unloaded -= Unloaded;
            attached = false;
        }
    }
}
