using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PoE2Tool.UI.WindowLayout;

/// <summary>
/// Monitor work areas and live-resize state for every window of the application.
/// </summary>
internal static class WindowViewport
{
    private const int WmSizing = 0x0214;
    private const int MonitorDefaultToNearest = 2;
    private static readonly ConditionalWeakTable<Window, SizeMove> Trackers = [];
    private static bool initialized;

    [StructLayout(LayoutKind.Sequential)]
    internal struct NativeRect { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public int Flags; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    internal static void Initialize()
    {
        // Class handlers are process-wide, so a second call would hook every window twice.
        if (initialized) return;
        initialized = true;
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window && !Trackers.TryGetValue(window, out var _) &&
                PresentationSource.FromVisual(window) is HwndSource source)
            {
                var tracker = new SizeMove();
                Trackers.Add(window, tracker);
                source.AddHook(tracker.Hook);
            }
        }));
    }

    internal static bool IsInteractiveResize(Window window)
        => Trackers.TryGetValue(window, out var tracker) && tracker.Resizing;

    /// <summary>
    /// The work area of the monitor nearest the window, in device-independent pixels; the primary
    /// work area until the window has a handle.
    /// </summary>
    internal static Rect WorkArea(Window window)
    {
        if (Monitor(new WindowInteropHelper(window).Handle) is not { } monitor ||
            PresentationSource.FromVisual(window)?.CompositionTarget is not { } target)
            return SystemParameters.WorkArea;
        var work = monitor.Work;
        return new(target.TransformFromDevice.Transform(new Point(work.Left, work.Top)),
            target.TransformFromDevice.Transform(new Point(work.Right, work.Bottom)));
    }

    /// <summary>
    /// Shrinks a restored window that is larger than its work area and moves it fully inside.
    /// </summary>
    internal static void Fit(Window window)
    {
        if (window.WindowState != WindowState.Normal) return;
        var area = WorkArea(window);
        // A size set just before this call is not yet arranged, so the set value wins over the
        // actual one.
        var width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
        var height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (width > area.Width)
            window.SetCurrentValue(FrameworkElement.WidthProperty, width = area.Width);
        if (height > area.Height)
            window.SetCurrentValue(FrameworkElement.HeightProperty, height = area.Height);
        window.SetCurrentValue(Window.LeftProperty, Math.Clamp(window.Left, area.Left, area.Right - width));
        window.SetCurrentValue(Window.TopProperty, Math.Clamp(window.Top, area.Top, area.Bottom - height));
    }

    /// <summary>The bounds and work area of the monitor nearest the window, in device pixels.</summary>
    internal static (NativeRect Bounds, NativeRect Work)? Monitor(nint handle)
    {
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        return handle != 0 && GetMonitorInfo(MonitorFromWindow(handle, MonitorDefaultToNearest), ref info)
            ? (info.Monitor, info.Work)
            : null;
    }

    private sealed class SizeMove
    {
        internal bool Resizing;

        internal nint Hook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
        {
            // WM_SIZING arrives only while an edge is dragged, so a plain move never counts.
            if (message == WmSizing)
                Resizing = true;
            else if (message is WindowMessages.EnterSizeMove or WindowMessages.ExitSizeMove)
                Resizing = false;
            return 0;
        }
    }
}
