/*
 * Takes over non-client hit testing and cursor choice for borderless WPF windows, so custom-drawn
 * captions, frame bands and resize edges act like native ones. Initialize registers a class-wide
 * Loaded handler that attaches one Registration per window; windows that loaded before it was
 * called are not hooked. Each Registration adds a hook to the window's HwndSource that tracks
 * size/move loops for placement saving, answers WM_SETCURSOR for resize and caption codes, and
 * answers WM_NCHITTEST through GetResizeHit and IsCaptionPoint. Attached properties set the
 * caption height, switch dragging off and let hosts claim points as their own.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows;

namespace PoE2Tool.UI.Theming;

// Gives direct WM_NCHITTEST control to windows whose layout intentionally
// overlaps interactive controls with the caption strip.
public static partial class WindowDragRegion
{
    /// <summary>
    /// These are the Win32 WM_NCHITTEST message and the HTCAPTION and HTCLIENT results the hook
    /// returns.
    /// </summary>
    private const int WmNcHitTest = 0x0084;
    private const int HtCaption = 2;
    private const int HtClient = 1;
    /// <summary>
    /// Keys in a ConditionalWeakTable do not keep windows alive, and the lookup lets the Loaded
    /// handler skip windows that are already registered when Loaded fires again.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Registration> Registrations = new();
    /// <summary>
    /// Optional providers that return a cursor handle; a null provider or a zero handle falls back
    /// to the stock system cursor.
    /// </summary>
    internal static Func<Window, nint>? CaptionCursorProvider { get; set; }
    internal static Func<Window, int, nint>? ResizeCursorProvider { get; set; }
    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll", EntryPoint = "LoadCursorW")]
    private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll", EntryPoint = "SetCursor")]
    private static extern nint SetCursor(nint cursor);

    /// <summary>
    /// Defaults to 32. IsCaptionPoint uses the larger of this value and the frame's top inset as
    /// the title strip height.
    /// </summary>
    public static readonly DependencyProperty CaptionHeightProperty =
        DependencyProperty.RegisterAttached("CaptionHeight", typeof(double), typeof(WindowDragRegion), new PropertyMetadata(32.0));

    public static void SetCaptionHeight(Window window, double height)
        => window.SetValue(CaptionHeightProperty, height);

    public static double GetCaptionHeight(Window window)
        => (double)window.GetValue(CaptionHeightProperty);

    /// <summary>
    /// Defaults to true. When false, IsCaptionPoint rejects every point, so the window's chrome
    /// never reports a caption.
    /// </summary>
    public static readonly DependencyProperty CanDragProperty =
        DependencyProperty.RegisterAttached("CanDrag", typeof(bool), typeof(WindowDragRegion), new PropertyMetadata(true));

    public static void SetCanDrag(Window window, bool value)
        => window.SetValue(CanDragProperty, value);

    /// <summary>
    /// Looks up the three caption buttons by name and skips names that are missing or not Buttons.
    /// Each visible, enabled button is tested by translating the point into its own coordinates and
    /// checking the half-open box [0, ActualWidth) × [0, ActualHeight).
    /// </summary>
    public static bool IsCaptionButtonPoint(Window window, Point point)
    {
        foreach (var name in new[] { "MinimizeButton", "MaximizeButton", "CloseButton" })
        {
            if (window.FindName(name) is Button button &&
                button.IsVisible && button.IsEnabled)
            {
                var localPoint = window.TranslatePoint(point, button);
                if (localPoint.X >= 0 && localPoint.Y >= 0 &&
                    localPoint.X < button.ActualWidth && localPoint.Y < button.ActualHeight)
                    return true;
            }
        }

        return false;
    }

    public static readonly DependencyProperty ResizeHitTestProperty =
        DependencyProperty.RegisterAttached("ResizeHitTest", typeof(Func<Point, bool>), typeof(WindowDragRegion), new PropertyMetadata(null));

    /// <summary>Allows open-window chrome hosts to yield their own local
    /// bounds to the normal shared resize boundary.</summary>
    public static void SetResizeHitTest(Window window, Func<Point, bool>? test)
        => window.SetValue(ResizeHitTestProperty, test);

    internal static void Initialize()
    {
        // The class handler fires for every Window in the process. Registration waits for Loaded
        // because the window's HwndSource, which the hook needs, exists by then.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                if (sender is Window window && !Registrations.TryGetValue(window, out var _))
                    Registrations.Add(window, new Registration(window));
            }));
    }

    /// <summary>
    /// Returns a Win32 HT code: 10, 11, 12 and 15 for the left, right, top and bottom edges, or 13,
    /// 14, 16 and 17 for the corners. It returns 0 unless the window is normal-state and resizable,
    /// the point lies inside the frame service's resize bounds and it is not over an interactive
    /// control. Example with bounds (0,0,800,600): point (3,595) sets left and bottom and gives 16
    /// (HTBOTTOMLEFT), while (400,3) gives 12.
    /// </summary>
    internal static int GetResizeHit(Window window, Point point)
    {
        if (window.WindowState != WindowState.Normal || window.ResizeMode is not (ResizeMode.CanResize or ResizeMode.CanResizeWithGrip))
            return 0;

        var resizeBounds = WindowFrameService.GetResizeBounds(window, point);
        if (!resizeBounds.Contains(point)) return 0;
        if (IsInteractive(window.InputHitTest(point) as DependencyObject, window)) return 0;

        // Each band is 8 pixels wide inside the bounds. Corners are tested first, so a point lying
        // in two bands gets the diagonal code.
        var left = point.X < resizeBounds.Left + 8;
        var right = point.X >= resizeBounds.Right - 8;
        var top = point.Y < resizeBounds.Top + 8;
        var bottom = point.Y >= resizeBounds.Bottom - 8;
        return top && left ? 13 : top && right ? 14 : bottom && left ? 16 : bottom && right ? 17 :
            left ? 10 : right ? 11 : top ? 12 : bottom ? 15 : 0;
    }

    /// <summary>
    /// Works as a chain of rejections. It drops points in a non-draggable, disabled, framed or
    /// out-of-window case, and points outside both the title strip and the side and bottom frame
    /// bands. It also drops caption buttons, the status chrome host, points claimed by
    /// ResizeHitTest, resize edges and the 8px border. Only what survives, and is not over an
    /// interactive element, counts as caption.
    /// </summary>
    internal static bool IsCaptionPoint(Window window, Point point, DependencyObject? hit)
    {
        if (!(bool)window.GetValue(CanDragProperty) || !window.IsEnabled ||
            !window.IsHitTestVisible || window.WindowStyle != WindowStyle.None ||
            point.X < 0 || point.X >= window.ActualWidth ||
            point.Y < 0 || point.Y >= window.ActualHeight)
            return false;

        var chromeInsets = WindowFrameService.GetFrameInsets(window);
        var inCustomTitleStrip = point.Y < Math.Max(GetCaptionHeight(window), chromeInsets.Top);
        // Padded custom windows carry the drawn caption inside the outer frame
        // inset, not at the physical top. Accept that whole frame-owned band.
        var inCustomFrameArea = chromeInsets != new Thickness(0) &&
            (point.X < chromeInsets.Left || point.X >= window.ActualWidth - chromeInsets.Right ||
             point.Y >= window.ActualHeight - chromeInsets.Bottom);
        if (!inCustomTitleStrip && !inCustomFrameArea)
            return false;

        // Window-level controls are part of the custom titlebar, but they
        // must retain their own click/release behaviour. This is checked
        // before attached overlay controls so one coordinate can identify
        // real chrome without affecting tab/action children below it.
        if (IsCaptionButtonPoint(window, point))
            return false;

        // Cross-surface UI (such as the connection light) may expose its
        // otherwise visually empty area to the outer post-dock chrome without
        // changing that surface's own interactions.
        if (window.FindName("StatusChromeHost") is FrameworkElement chromeHost &&
            chromeHost.IsVisible)
        {
            var localPoint = window.TranslatePoint(point, chromeHost);
            if (new Rect(chromeHost.RenderSize).Contains(localPoint))
                return false;
        }

        // Shell-owned overlay controls define their own pointer boundary.
        if (window.GetValue(ResizeHitTestProperty) is Func<Point, bool> resizeHitTest &&
            resizeHitTest(point))
            return false;
        // A MainWindow with zero frame insets skips this edge check, matching the hook, which
        // reports no resize codes for that window either.
        if (!(window.GetType().Name == "MainWindow" &&
              WindowFrameService.GetFrameInsets(window) == new Thickness(0)) &&
            GetResizeHit(window, point) != 0)
            return false;

        // Borderless maximize/tiling has no edge buffer. A normal resizable
        // window keeps its local 8px resize border out of the caption result.
        if (window.WindowState != WindowState.Maximized &&
            window.ResizeMode is (ResizeMode.CanResize or ResizeMode.CanResizeWithGrip))
        {
            if (point.Y <= 8 || point.X <= 8 ||
                point.X >= window.ActualWidth - 8 || point.Y >= window.ActualHeight - 8)
                return false;
        }

        return !IsInteractive(hit, window);
    }

    /// <summary>
    /// Walks from the hit element up through its parents to the window. Any input control, a Hand
    /// cursor, or a focusable element other than ScrollViewer marks the point as interactive, so a
    /// click there reaches the control instead of starting a drag. A null hit returns false.
    /// </summary>
    private static bool IsInteractive(DependencyObject? hit, Window window)
    {
        for (var node = hit; node != null && node != window; node = Parent(node))
        {
            if (node is System.Windows.Controls.Primitives.ButtonBase or
                System.Windows.Controls.Primitives.TextBoxBase or
                System.Windows.Controls.PasswordBox or
                System.Windows.Controls.Primitives.Selector or
                System.Windows.Controls.Primitives.RangeBase or
                System.Windows.Controls.Primitives.Thumb or
                MenuItem or System.Windows.Documents.Hyperlink)
                return true;
            if (node is FrameworkElement { Cursor: { } cursor } && cursor == System.Windows.Input.Cursors.Hand)
                return true;
            if (node is UIElement { Focusable: true } focusable && focusable is not ScrollViewer)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Content elements such as Hyperlink are not Visuals, and VisualTreeHelper.GetParent throws on
    /// them, so they are climbed through their logical parent instead.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node)
        => node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node)
            : node is FrameworkContentElement fce ? fce.Parent : LogicalTreeHelper.GetParent(node);

    private sealed partial class Registration
    {
        private readonly Window window;
        private readonly HwndSource? source;
        private readonly OverlayWindowPlacement? placement;
        private bool interacting;

        internal Registration(Window window)
        {
            this.window = window;
            // The source is read once, at Loaded. If the window has no HwndSource then, no hook is
            // added and Closed only unsubscribes.
            source = PresentationSource.FromVisual(window) as HwndSource;
            placement = OverlayWindowPlacement.Attach(window);
            source?.AddHook(HitTest);
            window.Closed += Closed;
        }

        /// <summary>
        /// Undoes what the constructor set up, so the hook and the table entry go away with the
        /// window.
        /// </summary>
        private void Closed(object? _, EventArgs __)
        {
            source?.RemoveHook(HitTest);
            window.Closed -= Closed;
            WindowDragRegion.Registrations.Remove(window);
        }

        private nint HitTest(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            // Only windows with a placement track size/move loops. The bounds at the start of a
            // drag or resize that began in normal state are kept and passed to Save when the loop
            // ends.
            if (placement is not null)
            {
                if (message == WindowMessages.EnterSizeMove && window.WindowState == WindowState.Normal)
                {
                    beforeInteraction = OverlayWindowPlacement.Bounds(window);
                    interacting = true;
                }
                else if (message == WindowMessages.ExitSizeMove && interacting)
                {
                    interacting = false;
                    placement.Save(beforeInteraction);
                }
            }
            // Resize hit codes must return before the caption helper: a corner
            // can also be just inside the title strip during owned maximise.
            var resizeHit = (int)(lParam.ToInt64() & 0xFFFF);
            // For WM_SETCURSOR, the low word of lParam is the hit-test code found earlier,
            // including the 10–17 codes this hook returns. Returning HtClient, which is 1, yields
            // TRUE, which tells Windows the cursor is set and stops further processing.
            if (message == WindowMessages.SetCursor && resizeHit is >= 10 and <= 17)
            {
                // Supplied cursors own the registered perimeter; normal cursors remain only
                // as the final fallback if their provider is unavailable.
                var supplied = WindowDragRegion.ResizeCursorProvider?.Invoke(window, resizeHit) ?? IntPtr.Zero;
                // The cursor follows the drag axis: 10 and 11 are horizontal, 12 and 15 vertical,
                // 13 and 17 one diagonal, and 14 and 16 the other.
                var cursor = resizeHit is 10 or 11 ? 32644 /*IDC_SIZEWE*/
                    : resizeHit is 12 or 15 ? 32645 /*IDC_SIZENS*/
                    : resizeHit is 13 or 17 ? 32642 /*IDC_SIZENWSE*/ : 32643 /*IDC_SIZENESW*/;
                WindowDragRegion.SetCursor(supplied != IntPtr.Zero ? supplied : WindowDragRegion.LoadCursor(IntPtr.Zero, new IntPtr(cursor)));
                handled = true;
                return new IntPtr(HtClient);
            }
            if (message == WindowMessages.SetCursor && (lParam.ToInt64() & 0xFFFF) == HtCaption)
            {
                // A supplied caption cursor wins; otherwise the size-all pointer is used.
                var supplied = WindowDragRegion.CaptionCursorProvider?.Invoke(window) ?? IntPtr.Zero;
                WindowDragRegion.SetCursor(supplied != IntPtr.Zero ? supplied : WindowDragRegion.LoadCursor(IntPtr.Zero, new IntPtr(32646)));
                handled = true; return new IntPtr(HtClient);
            }

            // For anything but WM_NCHITTEST, the excluded overlay window type, framed or disabled
            // windows, and windows whose extended style (index -20) has the 0x20 transparent bit
            // set, handled stays false and zero is returned, so default processing runs.
            if (message != WmNcHitTest || window.GetType().Name == "WhiteboardOverlayWindow" ||
                window.WindowStyle != WindowStyle.None || !window.IsEnabled || !window.IsHitTestVisible ||
                (GetWindowLong(hwnd, -20) & 0x20) != 0)
                return IntPtr.Zero;

            // lParam packs the screen coordinates as signed 16-bit words, and the short casts keep
            // negative values on monitors left of or above the primary one. Example: lParam
            // 0x0064FFF6 gives x = -10 and y = 100.
            var screen = new Point((short)lParam.ToInt64(), (short)((lParam.ToInt64() >> 16) & 0xFFFF));
            var point = window.PointFromScreen(screen);
            // Caption buttons answer client, so they get normal clicks even where they overlap the
            // strip or a resize band.
            if (IsCaptionButtonPoint(window, point))
            {
                handled = true;
                return new IntPtr(HtClient);
            }

            // Full borderless MainWindow keeps its native frame insets at zero.
            if (window.GetType().Name != "MainWindow" || WindowFrameService.GetFrameInsets(window) != new Thickness(0))
            {
                var edgeHit = GetResizeHit(window, point);
                if (edgeHit != 0)
                {
                    handled = true;
                    return new IntPtr(edgeHit);
                }
            }

            // This is reached only when no resize edge matched. IsCaptionPoint makes the final
            // choice, and returning zero with handled false leaves the hit to default processing.
            DependencyObject? hit = window.InputHitTest(point) as DependencyObject;
            if (!IsCaptionPoint(window, point, hit)) return IntPtr.Zero;
            handled = true;
            return new IntPtr(HtCaption);
        }
    }
}
