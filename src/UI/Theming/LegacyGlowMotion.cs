/*
 * Drives a pulsing opacity (and optionally blur) animation on the DropShadowEffect already
 * assigned to an element whose attached IsEnabled is true. Setting IsEnabled creates or reuses a
 * per-element State kept in a weak table and hooks it to the element's Loaded and Unloaded events.
 * Loading starts observation of visibility, enablement, theme, window state and the system
 * client-area-animation setting, and every such change funnels into State.Update. Update decides
 * whether motion should show, discards the running clock when it should not or when the effect or
 * settings changed, and otherwise builds a fresh clock on the current effect. Unloading or closing
 * the window ends observation, and clearing IsEnabled also drops the load handlers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

/// <summary>Animates an existing effect's opacity only while its window is on screen.</summary>
public static class LegacyGlowMotion
{
    /// <summary>
    /// NaN is accepted as the "not animated" marker; any other blur bound must be finite and within
    /// 0 to 100, so infinities and negatives are rejected when set.
    /// </summary>
    private static bool ValidBlur(object? value) =>
        value is double v && (double.IsNaN(v) || (double.IsFinite(v) && v is >= 0 and <= 100));

    /// <summary>
    /// Opacity bounds must lie in 0 to 1; NaN and infinities are rejected, unlike the blur bounds.
    /// </summary>
    private static bool ValidOpacity(object? value) =>
        value is double v && double.IsFinite(v) && v is >= 0 and <= 1;

    /// <summary>
    /// True creates or reuses this element's State and attaches it; false disposes it, leaving the
    /// State in the table for a later re-enable.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(LegacyGlowMotion),
            new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Defaults pulse from 0.32 to 0.82 opacity; a change to these tuning properties reaches only
    /// an element that already has a State.
    /// </summary>
    public static readonly DependencyProperty FromOpacityProperty =
        DependencyProperty.RegisterAttached("FromOpacity", typeof(double), typeof(LegacyGlowMotion),
            new PropertyMetadata(0.32, ConfigurationChanged), ValidOpacity);

    public static readonly DependencyProperty ToOpacityProperty =
        DependencyProperty.RegisterAttached("ToOpacity", typeof(double), typeof(LegacyGlowMotion),
            new PropertyMetadata(0.82, ConfigurationChanged), ValidOpacity);

    /// <summary>Length of one half of the pulse in milliseconds; the animation then reverses.</summary>
    public static readonly DependencyProperty DurationMillisecondsProperty =
        DependencyProperty.RegisterAttached("DurationMilliseconds", typeof(int), typeof(LegacyGlowMotion),
            new PropertyMetadata(1100, ConfigurationChanged), value => value is int v && v > 0);

    /// <summary>Optional animated blur bounds. NaN leaves the element's own authored value unchanged.</summary>
    public static readonly DependencyProperty FromBlurProperty =
        DependencyProperty.RegisterAttached("FromBlur", typeof(double), typeof(LegacyGlowMotion),
            new PropertyMetadata(double.NaN, ConfigurationChanged), ValidBlur);

    public static readonly DependencyProperty ToBlurProperty =
        DependencyProperty.RegisterAttached("ToBlur", typeof(double), typeof(LegacyGlowMotion),
            new PropertyMetadata(double.NaN, ConfigurationChanged), ValidBlur);

    public static bool GetIsEnabled(DependencyObject owner) => (bool)owner.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject owner, bool value) => owner.SetValue(IsEnabledProperty, value);
    public static double GetFromOpacity(DependencyObject owner) => (double)owner.GetValue(FromOpacityProperty);
    public static void SetFromOpacity(DependencyObject owner, double value) => owner.SetValue(FromOpacityProperty, value);
    public static double GetToOpacity(DependencyObject owner) => (double)owner.GetValue(ToOpacityProperty);
    public static void SetToOpacity(DependencyObject owner, double value) => owner.SetValue(ToOpacityProperty, value);
    public static int GetDurationMilliseconds(DependencyObject owner) => (int)owner.GetValue(DurationMillisecondsProperty);
    public static void SetDurationMilliseconds(DependencyObject owner, int value) => owner.SetValue(DurationMillisecondsProperty, value);
    public static double GetFromBlur(DependencyObject owner) => (double)owner.GetValue(FromBlurProperty);
    public static void SetFromBlur(DependencyObject owner, double value) => owner.SetValue(FromBlurProperty, value);
    public static double GetToBlur(DependencyObject owner) => (double)owner.GetValue(ToBlurProperty);
    public static void SetToBlur(DependencyObject owner, double value) => owner.SetValue(ToBlurProperty, value);

    /// <summary>
    /// Only FrameworkElement owners are handled, because the motion depends on Loaded, Unloaded,
    /// IsVisible and IsEnabled.
    /// </summary>
    private static void EnabledChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element) return;
        if ((bool)args.NewValue)
            States.GetValue(element, static key => new State(key)).Attach();
        else if (States.TryGetValue(element, out var state))
            state.Dispose();
    }
    /// <summary>
    /// A changed setting no longer matches the running clock's stored configuration, so Update
    /// discards that clock and starts one with the new values.
    /// </summary>
    private static void ConfigurationChanged(
        DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is FrameworkElement element && States.TryGetValue(element, out var state))
            state.Update();
    }

    /// <summary>
    /// Lets a caller push an explicit animation preference instead of the one read from
    /// SystemParameters; elements without a State are ignored.
    /// </summary>
    internal static void RefreshForPreference(FrameworkElement owner, bool enabled)
    {
        if (States.TryGetValue(owner, out var state)) state.Update(enabled);
    }
    /// <summary>
    /// Keyed weakly on the element, so the table alone does not keep a removed element alive; while
    /// observing, the static event subscriptions still reference the State and its owner until
    /// StopObserving removes them.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, State> States = [];

    /// <summary>One renderable owner path: attachment happens once; theme, window, and clock changes only mutate motion.</summary>
    private sealed class State
    {
        private readonly FrameworkElement owner;
        /// <summary>
        /// attached tracks the Loaded/Unloaded subscription, observing the theme, window and
        /// preference subscriptions, and animations the cached client-area-animation preference.
        /// </summary>
        private bool attached, observing, animations;
        private Window? window;
        private ClockGroup? clock;
        private DropShadowEffect? effect;
        /// <summary>
        /// Settings the running clock was built with, compared by value in Update. Tuple equality
        /// uses double.Equals, so two NaN blur bounds compare equal and do not force a restart.
        /// </summary>
        private (double From, double To, int Duration, double FromBlur, double ToBlur) configuration;

        public State(FrameworkElement owner) => this.owner = owner;

        /// <summary>
        /// Repeated calls do nothing, so handlers are never subscribed twice; an element that is
        /// already loaded starts at once because its Loaded event has passed.
        /// </summary>
        internal void Attach()
        {
            if (attached) return;
            attached = true;
            owner.Loaded += Loaded;
            owner.Unloaded += Unloaded;
            if (owner.IsLoaded) Start();
        }

        private void Loaded(object sender, RoutedEventArgs args) => Start();
        private void Unloaded(object sender, RoutedEventArgs args) => StopObserving();

        /// <summary>
        /// Entering again while already observing skips subscription and only re-evaluates.
        /// </summary>
        private void Start()
        {
            if (!observing)
            {
                observing = true;
                // The preference is sampled once here; later it changes only through
                // PreferenceChanged or RefreshForPreference.
                animations = SystemParameters.ClientAreaAnimation;
                owner.IsVisibleChanged += OwnerChanged;
                owner.IsEnabledChanged += OwnerChanged;
                ApplicationThemeService.Changed += ThemeChanged;
                SystemParameters.StaticPropertyChanged += PreferenceChanged;
                // The window is looked up at load time; with no window the minimized check passes,
                // since null compares unequal to Minimized.
                window = Window.GetWindow(owner);
                if (window is not null) { window.StateChanged += WindowChanged; window.Closed += WindowClosed; }
            }
            Update();
        }
        private void OwnerChanged(object sender, DependencyPropertyChangedEventArgs args) => Update();
        private void ThemeChanged(ApplicationTheme theme) => Update();
        private void WindowChanged(object? sender, EventArgs args) => Update();
        private void WindowClosed(object? sender, EventArgs args) => StopObserving();

        private void PreferenceChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation)) return;
            // StaticPropertyChanged may be raised off the element's thread, so the update runs on,
            // or is queued to, the element's dispatcher before the effect is touched.
            if (owner.Dispatcher.CheckAccess())
                Update(SystemParameters.ClientAreaAnimation);
            else
                owner.Dispatcher.BeginInvoke(new Action(
                    () => Update(SystemParameters.ClientAreaAnimation)));
        }

        internal void Update(bool? enabled = null)
        {
            // A null argument keeps the cached preference.
            if (enabled is { } v) animations = v;
            var current = owner.Effect as DropShadowEffect;
            var next = (From: GetFromOpacity(owner), To: GetToOpacity(owner), Duration: GetDurationMilliseconds(owner),
                FromBlur: GetFromBlur(owner), ToBlur: GetToBlur(owner));
            // Every condition must hold: still observing, attached IsEnabled, Legacy theme,
            // animations allowed, element visible and enabled, and window not minimized.
            bool show = observing && GetIsEnabled(owner) &&
                ApplicationThemeService.Current == ApplicationTheme.Legacy &&
                animations && owner.IsVisible && owner.IsEnabled &&
                window?.WindowState != WindowState.Minimized;

            // A clock belongs to one specific effect; none remains when the
            // motion is disabled or the effect is replaced.
            if (!show || !ReferenceEquals(effect, current) || !configuration.Equals(next))
                StopClock();
            effect = current;

            // A clock that survived the check above is left running; a frozen effect cannot take a
            // clock, and an effect already animated elsewhere is not overridden.
            if (!show || clock is not null || current is null || current.IsFrozen ||
                current.HasAnimatedProperties)
                return;
            // Stored only when a clock is built, so the comparison above always refers to the
            // settings of the live clock.
            configuration = next;
            var storyboard = new ParallelTimeline
            {
                FillBehavior = FillBehavior.Stop
            };
            storyboard.Children.Add(Animation(next.From, next.To, next.Duration));
            // Blur is animated only when both bounds are set; with either one NaN the effect keeps
            // its own BlurRadius.
            if (!double.IsNaN(next.FromBlur) && !double.IsNaN(next.ToBlur))
                storyboard.Children.Add(Animation(next.FromBlur, next.ToBlur, next.Duration));
            // Children keep insertion order, so child 0 is the opacity clock and child 1, when
            // present, the blur clock.
            var group = storyboard.CreateClock();
            clock = group;
            current.ApplyAnimationClock(DropShadowEffect.OpacityProperty, (AnimationClock)group.Children[0]);
            if (group.Children.Count > 1)
                current.ApplyAnimationClock(DropShadowEffect.BlurRadiusProperty, (AnimationClock)group.Children[1]);

            // When a child clock is asked to be removed, the field is cleared only if it still
            // holds this group, so a late call from an old clock cannot drop a newer one; Update
            // then rebuilds the motion if it should still show.
            void Ended(object? sender, EventArgs args)
            {
                if (ReferenceEquals(clock, group)) clock = null;
                Update();
            }
            foreach (var child in group.Children) child.RemoveRequested += Ended;
        }

        /// <summary>
        /// One half cycle runs from from to to over duration; AutoReverse and Forever make a full
        /// cycle twice that, 2200 ms with the 1100 ms default, eased in and out on a sine curve.
        /// </summary>
        private static DoubleAnimation Animation(double from, double to, int duration) =>
            new(from, to, TimeSpan.FromMilliseconds(duration))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                FillBehavior = FillBehavior.Stop,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };

        /// <summary>
        /// The field is cleared before Remove so the Ended handler, if it runs, finds no matching
        /// clock; removing detaches the animation and the effect falls back to its base values.
        /// </summary>
        private void StopClock()
        {
            var stopped = clock;
            clock = null;
            stopped?.Controller?.Remove();
        }

        private void StopObserving()
        {
            observing = false;
            StopClock();
            // Forgetting the effect makes the next Start treat whatever effect is present as new.
            effect = null;
            owner.IsVisibleChanged -= OwnerChanged;
            owner.IsEnabledChanged -= OwnerChanged;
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
        /// Unlike StopObserving, also drops the load handlers and resets attached so that a later
        /// Attach subscribes again.
        /// </summary>
        internal void Dispose()
        {
            StopObserving();
            owner.Loaded -= Loaded;
            owner.Unloaded -= Unloaded;
            attached = false;
        }
    }
}
