using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PoE2Tool.UI.WindowLayout;

/// <summary>
/// Turns a rendered window frame into the window's shape: a per-pixel mask, an opacity mask for
/// the framed surface and the native window region.
/// </summary>
internal static class WindowFrameGeometry
{
    private const int RgnOr = 2;

    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out WindowViewport.NativeRect rect);
    [DllImport("gdi32.dll")]
    private static extern nint CreateRectRgn(int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")]
    private static extern int CombineRgn(nint destination, nint first, nint second, int mode);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    /// <param name="Visible">One byte per bitmap pixel, row-major, non-zero inside the shape.</param>
    /// <param name="Interior">A 96-dpi bitmap of the same size, opaque inside the shape.</param>
    internal sealed record Mask(byte[] Visible, BitmapSource Interior);

    /// <summary>
    /// The shape is everything the frame draws plus what its outer outline encloses: only the
    /// transparent pixels reachable from the bitmap's edge lie outside.
    /// </summary>
    internal static Mask Build(RenderTargetBitmap bitmap)
    {
        var width = bitmap.PixelWidth;
        var height = bitmap.PixelHeight;
        var pixels = new byte[width * height * 4];
        bitmap.CopyPixels(pixels, width * 4, 0);
        var visible = new byte[width * height];
        Array.Fill(visible, (byte)1);
        // A frame that draws nothing leaves the window whole.
        if (Enumerable.Range(0, visible.Length).Any(i => pixels[i * 4 + 3] != 0))
        {
            // Pixels are marked when queued, so each is queued at most once.
            var pending = new Stack<int>();
            void Reach(int index)
            {
                if (visible[index] != 0 && pixels[index * 4 + 3] == 0)
                {
                    visible[index] = 0;
                    pending.Push(index);
                }
            }
            for (var x = 0; x < width; x++)
            {
                Reach(x);
                Reach((height - 1) * width + x);
            }
            for (var y = 0; y < height; y++)
            {
                Reach(y * width);
                Reach(y * width + width - 1);
            }
            while (pending.TryPop(out var index))
            {
                var x = index % width;
                if (x > 0) Reach(index - 1);
                if (x < width - 1) Reach(index + 1);
                if (index >= width) Reach(index - width);
                if (index + width < visible.Length) Reach(index + width);
            }
        }

        var interior = new byte[pixels.Length];
        for (var i = 0; i < visible.Length; i++)
        {
            interior[i * 4 + 3] = visible[i] == 0 ? (byte)0 : (byte)255;
        }
        var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, interior, width * 4);
        image.Freeze();
        return new(visible, image);
    }

    /// <summary>
    /// Sets the window region from the mask, scaled from mask pixels to the surface's device
    /// pixels and offset by the surface's place in the window.
    /// </summary>
    internal static bool ApplyNative(Window window, Border surface, Mask mask)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == 0 || surface.ActualWidth <= 0 || surface.ActualHeight <= 0 ||
            PresentationSource.FromVisual(surface) is null || !GetWindowRect(handle, out var bounds))
            return false;
        var width = mask.Interior.PixelWidth;
        var height = mask.Interior.PixelHeight;
        var dpi = VisualTreeHelper.GetDpi(surface);
        // Region coordinates are relative to the window's outer corner, so any non-client border
        // counts as part of the offset.
        var origin = surface.PointToScreen(new Point());
        var left = origin.X - bounds.Left;
        var top = origin.Y - bounds.Top;
        var xScale = surface.ActualWidth * dpi.DpiScaleX / width;
        var yScale = surface.ActualHeight * dpi.DpiScaleY / height;
        var region = CreateRectRgn(0, 0, 0, 0);
        var bandStart = 0;
        for (var y = 1; y <= height; y++)
        {
            // Rows with the same runs form one band, so a plain frame needs only a few rectangles.
            if (y < height && mask.Visible.AsSpan(y * width, width).SequenceEqual(mask.Visible.AsSpan(bandStart * width, width)))
                continue;
            for (var x = 0; x < width; x++)
            {
                if (mask.Visible[bandStart * width + x] == 0)
                    continue;
                var end = x;
                while (end < width && mask.Visible[bandStart * width + end] != 0)
                    end++;
                var run = CreateRectRgn((int)Math.Floor(left + x * xScale), (int)Math.Floor(top + bandStart * yScale),
                    (int)Math.Ceiling(left + end * xScale), (int)Math.Ceiling(top + y * yScale));
                CombineRgn(region, region, run, RgnOr);
                DeleteObject(run);
                x = end;
            }
            bandStart = y;
        }
        // The system owns the region once it is set; only a refused one is freed here.
        if (SetWindowRgn(handle, region, true) != 0)
            return true;
        DeleteObject(region);
        return false;
    }

    internal static void ResetNative(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle != 0)
            SetWindowRgn(handle, 0, true);
    }
}
