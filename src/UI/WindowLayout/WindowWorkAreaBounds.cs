using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace PoE2Tool.UI.WindowLayout;

/// <summary>
/// A borderless window maximizes over the whole monitor, taskbar included; this keeps it to the
/// monitor's work area while its owner says so.
/// </summary>
internal static class WindowWorkAreaBounds
{
    private const int WmGetMinMaxInfo = 0x0024;
    private const int SwpNoZOrder = 0x0004;
    private const int SwpNoActivate = 0x0010;
    private static readonly ConditionalWeakTable<Window, Func<bool>> Attached = [];

    [StructLayout(LayoutKind.Sequential)]
    private struct MinMaxInfo { public int ReservedX, ReservedY, MaxWidth, MaxHeight, MaxLeft, MaxTop, MinTrackWidth, MinTrackHeight, MaxTrackWidth, MaxTrackHeight; }

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, int flags);

    internal static void Attach(Window window, Func<bool> isActive)
    {
        if (Attached.TryGetValue(window, out _) || PresentationSource.FromVisual(window) is not HwndSource source) return;
        Attached.Add(window, isActive);
        source.AddHook((nint hwnd, int message, nint wParam, nint lParam, ref bool handled) =>
        {
            if (message == WmGetMinMaxInfo && isActive() && WindowViewport.Monitor(hwnd) is { } monitor)
            {
                // The maximized position is relative to the monitor, the size is the work area's.
                var (bounds, work) = monitor;
                var info = Marshal.PtrToStructure<MinMaxInfo>(lParam);
                info.MaxLeft = work.Left - bounds.Left;
                info.MaxTop = work.Top - bounds.Top;
                info.MaxWidth = work.Right - work.Left;
                info.MaxHeight = work.Bottom - work.Top;
                Marshal.StructureToPtr(info, lParam, false);
            }
            return 0;
        });
    }

    /// <summary>
    /// Moves an already maximized window onto its work area, for a window that was maximized
    /// before it was attached or whose work area has changed since.
    /// </summary>
    internal static void Refresh(Window window)
    {
        if (window.WindowState != WindowState.Maximized || !Attached.TryGetValue(window, out var isActive) || !isActive())
            return;
        var handle = new WindowInteropHelper(window).Handle;
        if (WindowViewport.Monitor(handle)?.Work is { } work)
            SetWindowPos(handle, 0, work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top,
                SwpNoZOrder | SwpNoActivate);
    }
}
