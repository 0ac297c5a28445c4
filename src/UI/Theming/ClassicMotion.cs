using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Classic-only governance for self-rendered motion. The 150ms curve is
/// declared here so that lifetime, value-source checks and a single active
/// clock per presenter have one owner.
/// </summary>
public static partial class ClassicMotion
{
    /// <summary>
    /// Duration 150ms, cubic easeOut, From = current * 0.92.
    /// </summary>
    private static readonly TimeSpan Transition = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Motion runs only under the classic theme and while the system allows client area animation.
    /// </summary>
    internal static bool Enabled =>
        ApplicationThemeService.Current == ApplicationTheme.Classic && SystemParameters.ClientAreaAnimation;

    /// <summary>
    /// The value inherits down the element tree, so setting it on a container applies it to all
    /// descendants.
    /// </summary>
    public static readonly DependencyProperty AllowLegacyEffectsProperty =
        DependencyProperty.RegisterAttached(
            "AllowLegacyEffects", typeof(bool), typeof(ClassicMotion),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetAllowLegacyEffects(DependencyObject element) =>
        (bool)element.GetValue(AllowLegacyEffectsProperty);
    public static void SetAllowLegacyEffects(DependencyObject element, bool value) =>
        element.SetValue(AllowLegacyEffectsProperty, value);

    public static readonly DependencyProperty SuppressActionChromeProperty =
        DependencyProperty.RegisterAttached("SuppressActionChrome", typeof(bool), typeof(ClassicMotion), new PropertyMetadata(false));

    public static bool GetSuppressActionChrome(DependencyObject element) =>
        (bool)element.GetValue(SuppressActionChromeProperty);
    public static void SetSuppressActionChrome(DependencyObject element, bool value) =>
        element.SetValue(SuppressActionChromeProperty, value);

    public static readonly DependencyProperty SuppressWindowRevealProperty =
        DependencyProperty.RegisterAttached("SuppressWindowReveal", typeof(bool), typeof(ClassicMotion), new PropertyMetadata(false));

    public static readonly DependencyProperty RevealOnShowProperty =
        DependencyProperty.RegisterAttached("RevealOnShow", typeof(bool), typeof(ClassicMotion),
            new PropertyMetadata(false, OnRevealOnShowChanged));

    public static bool GetRevealOnShow(DependencyObject element) =>
        (bool)element.GetValue(RevealOnShowProperty);
    public static void SetRevealOnShow(DependencyObject element, bool value) =>
        element.SetValue(RevealOnShowProperty, value);

    public static readonly DependencyProperty TrackHoverProperty =
        DependencyProperty.RegisterAttached("TrackHover", typeof(bool), typeof(ClassicMotion),
            new PropertyMetadata(false, OnTrackHoverChanged));

    public static bool GetTrackHover(DependencyObject element) =>
        (bool)element.GetValue(TrackHoverProperty);
    public static void SetTrackHover(DependencyObject element, bool value) =>
        element.SetValue(TrackHoverProperty, value);

    private static void OnTrackHoverChanged(DependencyObject owner, DependencyPropertyChangedEventArgs args)
    {
        if (owner is not FrameworkElement element) return;
        if ((bool)args.NewValue)
        {
            // Hook runs on every later Loaded as well, and at once when the element has already
            // loaded.
            element.Loaded += OnTrackedLoaded;
            if (element.IsLoaded) Hook(element);
        }
        else element.Loaded -= OnTrackedLoaded;
    }
    private static void OnTrackedLoaded(object sender, RoutedEventArgs args) => Hook((FrameworkElement)sender);

    /// <summary>
    /// One registration for every current and future window: reveal the
    /// window's content when it loads and attach the visibility handler;
    /// tooltips and context menus are revealed when they open.
    /// </summary>
    internal static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                var window = (Window)sender;
                AttachWindow(window);
                RevealWindow(window);
            }));
        EventManager.RegisterClassHandler(typeof(ToolTip), ToolTip.OpenedEvent,
            new RoutedEventHandler((sender, _) => Reveal((FrameworkElement)sender)));
        EventManager.RegisterClassHandler(typeof(ContextMenu), ContextMenu.OpenedEvent,
            new RoutedEventHandler((sender, _) => Reveal((FrameworkElement)sender)));
    }

    // ------------------------------------------------------------ lifetime

    /// <summary>
    /// Each window is subscribed once so that its content is revealed again
    /// whenever it becomes visible. Windows that opt out, the listed overlay
    /// windows and windows whose opacity is already animated are left alone.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Subscription> Subscriptions = new();

    private static void AttachWindow(Window window)
    {
        // The table holds windows weakly, so each window is subscribed only once and closed
        // windows can still be collected.
        if (Subscriptions.TryGetValue(window, out _)) return;
        window.IsVisibleChanged += OnWindowVisibilityChanged;
        Subscriptions.Add(window, new Subscription());
    }

    private static void OnWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        // Only a change to visible on a window that has already loaded reveals it; the first
        // showing is handled by the Loaded class handler.
        if (!(bool)args.NewValue || sender is not Window window || !window.IsLoaded) return;
        RevealWindow(window);
    }

    private sealed class Subscription;

    private static void RevealWindow(Window window)
    {
        // Windows that opt out through the attached flag and these overlay windows, matched by
        // type name, are never revealed.
        if ((bool)window.GetValue(SuppressWindowRevealProperty) ||
            window.GetType().Name is "RitualLootHighlightWindow" or "WellOfSoulsTierOverlayWindow" or
                "FrozenHeatmapWindow" or "PoeNinjaHeatmapOverlayWindow" or "EconomyUpgradeToastWindow" or
                "EconomyTotalOverlayWindow" or "PoE2LogoOverlayWindow") return;
        // A window whose opacity is already animated keeps that animation; its content is not
        // revealed on top of it.
        if (DependencyPropertyHelper.GetValueSource(window, UIElement.OpacityProperty).IsAnimated) return;
        if (window.Content is FrameworkElement revealed) Reveal(revealed);
    }

    // ---------------------------------------------------------- structural

    /// <summary>
    /// Hover feedback: the template's hover layer fades with the shared 150ms
    /// cubic curve while the control is hovered or holds keyboard focus, and
    /// rests at zero when the control unloads.
    /// </summary>
    private static void OnHoverChanged(object sender, System.Windows.Input.MouseEventArgs args) =>
        UpdateHighlight((System.Windows.Controls.Control)sender);

    private static void OnFocusChanged(object sender, DependencyPropertyChangedEventArgs args) =>
        UpdateHighlight((System.Windows.Controls.Control)sender);

    private static void UpdateHighlight(System.Windows.Controls.Control control) =>
        // Disabled controls do not acknowledge hover or focus.
        SetHighlight(control, control.IsEnabled &&
            (control.IsMouseOver || control.IsKeyboardFocusWithin));

    internal static void SetHighlight(
        System.Windows.Controls.Control control, bool highlighted)
    {
        if (control.Template?.FindName("ClassicHoverLayer", control)
            is not FrameworkElement layer) return;
        // The starting point is read before Stop, so a fade interrupted halfway resumes from the
        // base opacity rather than jumping.
        var from = layer.Opacity;
        var to = highlighted ? 1d : 0d;
        // Stopping first makes the layer's local opacity visible again, so the target is written
        // before the animation starts; the animation ends with FillBehavior.Stop and the layer
        // rests at the target value.
        Stop(layer);
        layer.Opacity = to;
        if (Enabled) Animate(layer, from, to);
    }

    private static void OnControlUnloaded(object sender, System.Windows.RoutedEventArgs args)
    {
        var control = (System.Windows.Controls.Control)sender;
        if (control.Template?.FindName("ClassicHoverLayer", control)
            is not FrameworkElement layer) return;
        Stop(layer);
        // A reused control starts with its hover layer hidden and no leftover clock.
        layer.Opacity = 0d;   // rest, without re-armed motion on reuse
    }

    /// <summary>
    /// One content transition when the selected tab changes: the template's
    /// <c>PART_SelectedContentHost</c> is revealed, or the selected content
    /// when the template has no such part.
    /// </summary>
    private static void OnTabChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
    {
        // Selection changes bubbling up from nested selectors inside the tab content are ignored.
        if (!Enabled || sender != args.Source) return;
        var tabs = (TabControl)sender;
        // The reveal waits until Loaded priority so the new tab content has been realised in the
        // template before it is looked up.
        tabs.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!tabs.IsLoaded) return;
            var host = (tabs.Template?.FindName("PART_SelectedContentHost", tabs)
                        ?? tabs.SelectedContent) as FrameworkElement;
            if (host is not null) Reveal(host);
        });
    }

    private static void OnRevealOnShowChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        if (sender is not FrameworkElement element) return;
        if ((bool)args.NewValue) element.IsVisibleChanged += OnVisibilityChanged;
        else element.IsVisibleChanged -= OnVisibilityChanged;
    }

    private static void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args)
    {
        if ((bool)args.NewValue && sender is FrameworkElement element && element.IsLoaded) Reveal(element);
    }

    // ----------------------------------------------------------- reveals

    /// <summary>
    /// Reveal the current opacity from 0.92 of it with the shared duration and
    /// easing. Expression and animation sources and invisible elements keep
    /// their owners' opacity.
    /// </summary>
    public static void Reveal(FrameworkElement element)
    {
        // Hidden or fully transparent elements are skipped because scaling zero gives no visible
        // motion.
        if (!Enabled || element.Opacity <= 0) return;
        var source = DependencyPropertyHelper.GetValueSource(element, UIElement.OpacityProperty);
        // Bound or already animated opacity belongs to another owner, and a second clock would
        // override it.
        if (source.IsExpression || source.IsAnimated) return;
        // The element animates from 92% to 100% of its own opacity, so an element at 0.5 runs from
        // 0.46 to 0.5 over 150ms.
        Animate(element, element.Opacity * 0.92, element.Opacity);
    }

    // -------------------------------------------------------- presenter

    private static readonly Dictionary<FrameworkElement, AnimationClock> Active = new();

    private static void Animate(FrameworkElement element, double from, double to)
    {
        Stop(element);
        var animation = new DoubleAnimation(from, to, Transition)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        };
        // The clock is created with controller access so Stop can remove it through its
        // controller; Active keeps at most one clock per element, so a new animation first stops
        // the previous one.
        var clock = (AnimationClock)animation.CreateClock(true);
        Active[element] = clock;
        element.Unloaded += OnAnimatedElementUnloaded;
        clock.Completed += (_, _) =>
        {
            // Only the clock still registered for the element settles it; a clock replaced by a
            // newer animation completes without touching its successor.
            if (Active.TryGetValue(element, out var current) && ReferenceEquals(current, clock)) Stop(element);
        };
        element.ApplyAnimationClock(UIElement.OpacityProperty, clock);
    }

    private static void OnAnimatedElementUnloaded(object sender, RoutedEventArgs args) =>
        Stop((FrameworkElement)sender);

    private static void Stop(FrameworkElement element)
    {
        // Elements without an active clock are ignored, so Stop is safe to call repeatedly, from
        // Completed, Unloaded and CancelAll alike.
        if (!Active.Remove(element, out var clock)) return;
        clock.Controller!.Remove();
        element.Unloaded -= OnAnimatedElementUnloaded;
    }

    /// <summary>
    /// Settle every active presenter.
    /// </summary>
    internal static void CancelAll()
    {
        // Keys are copied first because Stop removes entries from the dictionary while it is
        // iterated.
        foreach (var element in Active.Keys.ToArray()) Stop(element);
    }
}
