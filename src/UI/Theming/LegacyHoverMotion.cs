/*
 * Switches an element's own authored triggers on and off. On first start the element's Triggers
 * collection is copied; the live collection is then cleared while motion is inactive and refilled
 * from the copy when it becomes active. Activity requires the Legacy theme (or AllowInClassic),
 * the system client-area-animation setting, a visible element and a non-minimized window. A
 * per-element State in a weak table pairs the Loaded/Unloaded attachment with theme, visibility,
 * window and preference observation, and disposing it puts the authored triggers back.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Animation;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Activate the element's authored hover triggers without embedding generic
/// animation markup in that specific control's templates. The triggers are
/// removed while animated rendering is unavailable.
/// </summary>
public static class LegacyHoverMotion
{
    /// <summary>
    /// Weakly keyed per-element states; a State is reused when IsEnabled is switched back on.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, State> States = [];

    public static bool GetIsEnabled(DependencyObject owner) => (bool)owner.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject owner, bool value) => owner.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Also animates in the Classic presentation, for a control whose triggers
    /// this presentation adopts. Its Legacy behaviour is unchanged.
    /// </summary>
    public static bool GetAllowInClassic(DependencyObject owner) =>
        (bool)owner.GetValue(AllowInClassicProperty);
    public static void SetAllowInClassic(DependencyObject owner, bool value) =>
        owner.SetValue(AllowInClassicProperty, value);

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(LegacyHoverMotion),
            new PropertyMetadata(false, OnChanged));

    /// <summary>
    /// Has no change callback, so a new value is seen at the next Update rather than at once.
    /// </summary>
    public static readonly DependencyProperty AllowInClassicProperty =
        DependencyProperty.RegisterAttached("AllowInClassic", typeof(bool), typeof(LegacyHoverMotion),
            new PropertyMetadata(false));

    /// <summary>
    /// True attaches the element's State; false disposes it, which restores the original triggers.
    /// </summary>
    private static void OnChanged(
        DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element)
            return;
        if ((bool)args.NewValue)
            States.GetValue(element, static key => new State(key)).Attach();
        else if (States.TryGetValue(element, out var state))
            state.Dispose();
    }
    /// <summary>Settings can update the one attached instance without owning hover storage.</summary>
    internal static void RefreshForPreference(FrameworkElement owner, bool enabled)
    {
        // The explicit preference holds only until the next event, because every handler reads
        // SystemParameters.ClientAreaAnimation afresh.
        if (States.TryGetValue(owner, out var state)) state.Update(enabled);
    }

    /// <summary>Per-owner pairing between attachment and theme, window, and preference observation.</summary>
    private sealed class State
    {
        private readonly FrameworkElement owner;
        /// <summary>
        /// Snapshot of the authored triggers, taken once and reused as the source for every
        /// restore.
        /// </summary>
        private TriggerBase[]? original;
        private Window? window;
        private bool attached, observing;
        public State(FrameworkElement owner) => this.owner = owner;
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
        private void Start()
        {
            // Taken before anything clears the collection, so the snapshot holds the authored
            // triggers.
            original ??= [.. owner.Triggers.Cast<TriggerBase>()];
            if (!observing)
            {
                observing = true;
                owner.IsVisibleChanged += VisibilityChanged;
                ApplicationThemeService.Changed += ThemeChanged;
                SystemParameters.StaticPropertyChanged += PreferenceChanged;
                window = Window.GetWindow(owner);
                if (window is not null) { window.StateChanged += WindowChanged; window.Closed += WindowClosed; }
            }
            Update(SystemParameters.ClientAreaAnimation);
        }
        private void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) =>
            Update(SystemParameters.ClientAreaAnimation);
        private void ThemeChanged(ApplicationTheme theme) =>
            Update(SystemParameters.ClientAreaAnimation);
        private void WindowChanged(object? sender, EventArgs args) =>
            Update(SystemParameters.ClientAreaAnimation);
        private void WindowClosed(object? sender, EventArgs args) => StopObserving();
        private void PreferenceChanged(object? sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(SystemParameters.ClientAreaAnimation))
                Update(SystemParameters.ClientAreaAnimation);
        }

        internal void Update(bool animations)
        {
            // Before the first Start or Dispose there is no snapshot to restore from.
            if (original is null) return;
            // With no window the minimized check passes, since null compares unequal to Minimized.
            bool active = observing &&
                (ApplicationThemeService.Current == ApplicationTheme.Legacy ||
                    GetAllowInClassic(owner)) && animations &&
                owner.IsVisible && window?.WindowState != WindowState.Minimized;
            if (active)
            {
                // Restoring the original objects resumes the authored behaviour.
                if (owner.Triggers.Count == 0)
                    foreach (var trigger in original) owner.Triggers.Add(trigger);
            }
            else
            {
                // Storyboards already begun are removed first, because clearing the trigger
                // collection does not stop an animation already applied to the element.
                StopClocks();
                owner.Triggers.Clear();      // no hover animation while inactive or disabled
            }
        }

        /// <summary>
        /// Walks the snapshot's event triggers and removes from the owner each storyboard started
        /// by a BeginStoryboard action that has a name; unnamed actions are skipped.
        /// </summary>
        private void StopClocks()
        {
            foreach (var start in (original ?? Array.Empty<TriggerBase>()).OfType<EventTrigger>()
                .SelectMany(x => x.Actions.OfType<BeginStoryboard>()))
            {
                if (!string.IsNullOrEmpty(start.Name)) start.Storyboard?.Remove(owner);
            }
        }
        private void StopObserving()
        {
            StopClocks();
            owner.Triggers.Clear();
            // Triggers are cleared even when not observing; the unsubscribing below runs only
            // once.
            if (!observing) return;
            observing = false;
            owner.IsVisibleChanged -= VisibilityChanged;
            ApplicationThemeService.Changed -= ThemeChanged;
            SystemParameters.StaticPropertyChanged -= PreferenceChanged;
            if (window is not null) { window.StateChanged -= WindowChanged; window.Closed -= WindowClosed; window = null; }
        }
        internal void Dispose()
        {
            // An element disposed before it ever loaded gets its snapshot here, before
            // StopObserving clears the collection.
            original ??= [.. owner.Triggers.Cast<TriggerBase>()];
            StopObserving();
            // Leaves the element with its authored triggers, as if it had never been attached.
            if (original is not null) foreach (var trigger in original) owner.Triggers.Add(trigger);
            owner.Loaded -= Loaded;
            owner.Unloaded -= Unloaded;
            attached = false;
        }
    }
}
