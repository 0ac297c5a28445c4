/*
 * Scales a window's content to fit its monitor work area and applies a user text scale. Attach
 * installs a LayoutTransform on the content and a Refresh closure. That closure re-runs on source
 * initialisation, load, moves, DPI changes and system parameter changes. It is also stored in the
 * window's attached Refresh property, so setting UserScale on the window invokes it.
 */
using System.Windows;
using System.Windows.Media;

namespace PoE2Tool.UI.Theming;

public static class ResponsiveWorkspace
{
    /// <summary>
    /// Stored values are first coerced through NormalizeUserScale. The change callback then runs
    /// the owner's stored Refresh action, if one was attached.
    /// </summary>
    public static readonly DependencyProperty UserScaleProperty =
        DependencyProperty.RegisterAttached(
            "UserScale", typeof(double), typeof(ResponsiveWorkspace),
            new PropertyMetadata(1.0, (owner, _) =>
            {
                (owner.GetValue(RefreshProperty) as Action)?.Invoke();
            }, (_, value) => NormalizeUserScale((double)value)));

    internal static readonly DependencyProperty RefreshProperty =
        DependencyProperty.RegisterAttached(
            "Refresh", typeof(Action), typeof(ResponsiveWorkspace));

    public static double GetUserScale(DependencyObject owner) =>
        (double)owner.GetValue(UserScaleProperty);

    public static void SetUserScale(DependencyObject owner, double scale) =>
        owner.SetValue(UserScaleProperty, scale);

    /// <summary>
    /// NaN and infinities become 1.0, and finite values are clamped to the range 0.5 to 2.0; for
    /// example, 3 becomes 2.0.
    /// </summary>
    internal static double NormalizeUserScale(double scale) =>
        double.IsFinite(scale) ? Math.Clamp(scale, 0.5, 2.0) : 1.0;

    /// <summary>
    /// The work area is compared against a 2560×1400 reference, the smaller axis ratio wins, and
    /// the result is clamped to 0.65–1.0. For example, 1920×1040 gives 0.75 and 0.743, so the
    /// result is 0.743; 1280×680 gives 0.486, which is raised to 0.65.
    /// </summary>
    internal static double Density(Size workArea) =>
        Math.Clamp(Math.Min(workArea.Width / 2560.0, workArea.Height / 1400.0), 0.65, 1.0);

    internal static Action Attach(Window window, FrameworkElement content)
    {
        var scale = new ScaleTransform();
        // The unscaled minimums are captured once so each refresh multiplies the original values,
        // not ones already scaled.
        var baseMinWidth = window.MinWidth;
        var baseMinHeight = window.MinHeight;
        var text = new WorkspaceTextScale(window);
        void Refresh()
        {
            // Returns without change while WindowViewport reports an interactive resize.
            if (WindowViewport.IsInteractiveResize(window)) return;
            text.Apply(GetUserScale(window), false);
            var density = Density(WindowViewport.WorkArea(window).Size);
            // Only changes of at least .001 trigger an update, which avoids redundant layout work.
            // The transform starts at 1, so a density of 1 leaves the window as it is.
            if (Math.Abs(scale.ScaleX - density) >= .001)
            {
                scale.ScaleX = scale.ScaleY = density;
                window.SetCurrentValue(FrameworkElement.MinWidthProperty,
                                       baseMinWidth * density);
                window.SetCurrentValue(FrameworkElement.MinHeightProperty,
                                       baseMinHeight * density);
            }
        }
        void AccessibilityChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) =>
            Refresh();
        void SourceReady(object? _, EventArgs __) => Refresh();
        void Loaded(object _, RoutedEventArgs __) => Refresh();
        void DisplayGeometryChanged(object? _, EventArgs __) => Refresh();
        void DpiChanged(object _, DpiChangedEventArgs __) => Refresh();

        content.LayoutTransform = scale;
        window.SourceInitialized += SourceReady;
        window.Loaded += Loaded;
        window.LocationChanged += DisplayGeometryChanged;
        window.DpiChanged += DpiChanged;
        // The static event handler captures the window, so it is detached on Closed; otherwise the
        // window could not be collected.
        SystemParameters.StaticPropertyChanged += AccessibilityChanged;
        window.Closed += (_, _) =>
            SystemParameters.StaticPropertyChanged -= AccessibilityChanged;
        window.SetValue(RefreshProperty, (Action)Refresh);
        // Runs once immediately so the first layout already uses the current scale.
        Refresh();
        return Refresh;
    }
}
