using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

public static partial class WindowFrameService
{
    /// <summary>
    /// Zero shows the window unframed; one gives a maximized framed window an opaque backdrop.
    /// </summary>
    public static readonly DependencyProperty ChromeOpacityProperty =
        DependencyProperty.RegisterAttached("ChromeOpacity", typeof(double), typeof(WindowFrameService), new PropertyMetadata(1.0));

    /// <summary>
    /// Marks a window that draws its own frame, so this service leaves it unwrapped.
    /// </summary>
    public static readonly DependencyProperty HasOwnFrameProperty =
        DependencyProperty.RegisterAttached("HasOwnFrame", typeof(bool), typeof(WindowFrameService), new PropertyMetadata(false));

    internal static readonly DependencyProperty FallbackFrameStyleProperty =
        DependencyProperty.RegisterAttached("FallbackFrameStyle", typeof(WindowFrameStyle), typeof(WindowFrameService), new PropertyMetadata(WindowFrameStyle.None));

    internal static readonly DependencyProperty FixedFrameStyleProperty =
        DependencyProperty.RegisterAttached("FixedFrameStyle", typeof(WindowFrameStyle), typeof(WindowFrameService), new PropertyMetadata(WindowFrameStyle.None));

    private sealed partial class Host
    {
        /// <summary>The element whose background is the window's backdrop; set when the host is built.</summary>
        public DependencyObject BackgroundOwner = null!;
        public DependencyProperty? RootBackgroundProperty;
        public DependencyPropertyDescriptor? BackgroundDescriptor;
        public DispatcherTimer? ResizeSettleTimer;
    }
}
