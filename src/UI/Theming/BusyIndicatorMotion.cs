/*
 * Spins the Angle of an element's RenderTransform, which must be an unfrozen RotateTransform,
 * through an endless 0 to 360 DoubleAnimation on any FrameworkElement that opts in through
 * attached properties. Turning IsEnabled on hooks Loaded, Unloaded and IsVisibleChanged, and
 * window and system-setting events are also routed into RefreshForPreference. RefreshForPreference
 * starts a clock only when the element is enabled, loaded, visible, not in a minimized window, and
 * the system ClientAreaAnimation setting is on; otherwise it stops the clock. Per-element State
 * sits in a weak table, while a list of weak references lets window and system-wide handlers find
 * the affected elements.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PoE2Tool.UI.Theming;

public static partial class BusyIndicatorMotion
{
    /// <summary>
    /// Keyed weakly by element, so State does not keep an element alive; every handler below
    /// returns early when an element has no entry.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, State> States = new();
    /// <summary>
    /// Scanned through a ToArray snapshot by the window and system-preference handlers; Unregister
    /// removes an element's entry through State.Reference, so that field must hold the very
    /// WeakReference stored here.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> Loaded = [];

    /// <summary>
    /// Turning this on subscribes the lifecycle handlers; turning it off unsubscribes them and
    /// unregisters the element, stopping any running spin.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(BusyIndicatorMotion),
            new PropertyMetadata(false, EnabledChanged));

    /// <summary>
    /// Time for one full turn, defaulting to 1100 ms; the validator rejects NaN, infinity, zero and
    /// negatives, so SetValue throws instead of building a degenerate animation.
    /// </summary>
    public static readonly DependencyProperty DurationMillisecondsProperty =
        DependencyProperty.RegisterAttached(
            "DurationMilliseconds",
            typeof(double),
            typeof(BusyIndicatorMotion),
            new PropertyMetadata(1100d, DurationChanged),
            static value => value is double duration && double.IsFinite(duration) && duration > 0);

    /// <summary>
    /// Passed to Timeline.SetDesiredFrameRate and validated to 1 through 60; it shares
    /// DurationChanged so a new rate restarts the spin.
    /// </summary>
    public static readonly DependencyProperty FramesPerSecondProperty =
        DependencyProperty.RegisterAttached(
            "FramesPerSecond",
            typeof(int),
            typeof(BusyIndicatorMotion),
            new PropertyMetadata(60, DurationChanged),
            static value => value is int framesPerSecond && framesPerSecond is >= 1 and <= 60);

    static BusyIndicatorMotion()
    {
        // Subscribed once for the life of the process, so a change to the Windows client-area
        // animation setting reaches every registered element.
        SystemParameters.StaticPropertyChanged += PreferenceChanged;
    }

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    public static double GetDurationMilliseconds(DependencyObject element)
        => (double)element.GetValue(DurationMillisecondsProperty);

    public static void SetDurationMilliseconds(DependencyObject element, double value)
        => element.SetValue(DurationMillisecondsProperty, value);

    public static int GetFramesPerSecond(DependencyObject element) => (int)element.GetValue(FramesPerSecondProperty);
    public static void SetFramesPerSecond(DependencyObject element, int value) => element.SetValue(FramesPerSecondProperty, value);

    private static void EnabledChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element)
            return;

        // Property-changed callbacks run only on a real value change, so setting true twice does
        // not attach the handlers twice.
        if ((bool)args.NewValue)
        {
            element.Loaded += ElementLoaded;
            element.Unloaded += ElementUnloaded;
            element.IsVisibleChanged += VisibilityChanged;
            // An element that is already loaded will not raise Loaded again until it reloads, so
            // it is registered immediately.
            if (element.IsLoaded)
                Register(element);
        }
        else
        {
            element.Loaded -= ElementLoaded;
            element.Unloaded -= ElementUnloaded;
            element.IsVisibleChanged -= VisibilityChanged;
            Unregister(element);
        }
    }

    private static void DurationChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element)
            return;

        // The clock must be stopped first because RefreshForPreference returns early while a clock
        // exists; otherwise a change from 1100 ms to 800 ms would not take effect until some other
        // restart.
        if (States.TryGetValue(element, out var state))
            Stop(state);
        RefreshForPreference(element, SystemParameters.ClientAreaAnimation);
    }

    /// <summary>
    /// The sender is a FrameworkElement because these handlers are attached only in EnabledChanged
    /// after the type check.
    /// </summary>
    private static void ElementLoaded(object sender, RoutedEventArgs args) => Register((FrameworkElement)sender);
    private static void ElementUnloaded(object sender, RoutedEventArgs args) => Unregister((FrameworkElement)sender);

    private static void VisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
        => RefreshForPreference((FrameworkElement)sender, SystemParameters.ClientAreaAnimation);

    private static void Unregister(FrameworkElement element)
    {
        // The State entry itself stays in States; only its clock, list entry and window link are
        // cleared.
        if (!States.TryGetValue(element, out var state)) return;

        Stop(state);
        if (state.Reference is not null)
            Loaded.Remove(state.Reference);
        state.Reference = null;

        if (state.Window is { } window)
        {
            // HostStateChanged and HostClosed match elements by State.Window, so clearing it also
            // excludes this element from them.
            window.StateChanged -= HostStateChanged;
            window.Closed -= HostClosed;
            state.Window = null;
        }
    }

    /// <summary>
    /// Runs on minimize and restore: minimizing fails the visibility test and stops the spin, while
    /// restoring starts a new clock.
    /// </summary>
    private static void HostStateChanged(object? sender, EventArgs args)
    {
        foreach (var reference in Loaded.ToArray())
        {
            // References whose element has been collected are skipped here but stay in the list.
            if (reference.TryGetTarget(out var element) &&
                States.TryGetValue(element, out var state) &&
                ReferenceEquals(state.Window, sender))
            {
                RefreshForPreference(element, SystemParameters.ClientAreaAnimation);
            }
        }
    }

    private static void HostClosed(object? sender, EventArgs args)
    {
        // The snapshot is required because Unregister removes entries from Loaded while the loop
        // runs.
        foreach (var reference in Loaded.ToArray())
        {
            if (reference.TryGetTarget(out var element) &&
                States.TryGetValue(element, out var state) &&
                ReferenceEquals(state.Window, sender))
            {
                Unregister(element);
            }
        }
    }

    private static void PreferenceChanged(object? sender, PropertyChangedEventArgs args)
    {
        // StaticPropertyChanged fires for every SystemParameters property; only the animation
        // setting matters.
        if (args.PropertyName != nameof(SystemParameters.ClientAreaAnimation))
            return;

        foreach (var reference in Loaded.ToArray())
        {
            if (!reference.TryGetTarget(out var element)) continue;
            // The event may arrive on a thread other than an element's own, so such elements are
            // refreshed asynchronously on their dispatcher.
            if (element.Dispatcher.CheckAccess())
                RefreshForPreference(element, SystemParameters.ClientAreaAnimation);
            else
                element.Dispatcher.BeginInvoke(() =>
                    RefreshForPreference(element, SystemParameters.ClientAreaAnimation));
        }
    }

    internal static void RefreshForPreference(FrameworkElement element, bool animationsEnabled)
    {
        if (!States.TryGetValue(element, out var state)) return;
        // Cached so the RemoveRequested callback can refresh without reading SystemParameters
        // again.
        state.AnimationsEnabled = animationsEnabled;

        // All five conditions must hold; when State.Window is null the comparison yields true, so
        // an element without a host window counts as not minimized.
        bool visible = GetIsEnabled(element) && element.IsLoaded && element.IsVisible &&
                       animationsEnabled && state.Window?.WindowState != WindowState.Minimized;
        if (!visible)
        {
            Stop(state);
            return;
        }

        // Returns when a clock already runs, so clocks never stack, when the transform is missing
        // or frozen and cannot be animated, or when another animation already drives it.
        if (state.Clock is not null ||
            element.RenderTransform is not RotateTransform { IsFrozen: false } transform ||
            transform.HasAnimatedProperties)
        {
            return;
        }

        // FillBehavior.Stop returns the angle to its base value when the clock is removed instead
        // of holding the last frame.
        var animation = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(GetDurationMilliseconds(element)))
        {
            RepeatBehavior = RepeatBehavior.Forever,
            FillBehavior = FillBehavior.Stop
        };
        Timeline.SetDesiredFrameRate(animation, GetFramesPerSecond(element));
        // Applying a clock directly keeps a handle whose Controller lets Stop remove exactly this
        // animation.
        state.Clock = animation.CreateClock();
        transform.ApplyAnimationClock(RotateTransform.AngleProperty, state.Clock);
        // Fires when the clock is removed by Stop or by a replacing animation; the refresh then
        // starts a fresh clock if the element still qualifies, which is also how DurationChanged
        // restarts with new values.
        state.Clock.RemoveRequested += (sender, _) =>
        {
            // An explicit transition may replace this clock before async removal.
            if (ReferenceEquals(state.Clock, sender)) state.Clock = null;
            RefreshForPreference(element, state.AnimationsEnabled);
        };
    }

    private static void Stop(State state)
    {
        // The field is cleared before Remove, so the RemoveRequested guard sees a different clock
        // and a refresh from it is free to start a new one.
        var clock = state.Clock;
        state.Clock = null;
        clock?.Controller?.Remove();
    }

    /// <summary>
    /// Clock is the running spin, Reference the entry in Loaded, Window the host whose StateChanged
    /// and Closed events are watched, and AnimationsEnabled the last preference seen.
    /// </summary>
    private sealed class State
    {
        public AnimationClock? Clock;
        public WeakReference<FrameworkElement>? Reference;
        public Window? Window;
        public bool AnimationsEnabled;
    }
}
