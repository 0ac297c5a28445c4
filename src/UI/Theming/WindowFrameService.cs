/*
 * Draws a decorative frame around the app's borderless WPF windows and cuts each window to the
 * frame's shape. The style comes from a JSON preference or a preset default, and Initialize makes
 * every window run Refresh when it loads. Refresh either unwraps a window and restores it, or
 * wraps its content as AdornerDecorator → padded FrameSurface → original content. While a window
 * is wrapped, a FrameAdorner paints the frame, the window and root backgrounds become transparent
 * and are repainted on the surface, and UpdateMask renders the frame into a bitmap. That bitmap
 * yields an opacity mask, a native window region and the per-row and per-column extents that
 * GetResizeBounds reads. Per-window state lives in weakly keyed tables, and resizes produce a
 * quick small preview mask followed by a full-size one once resizing settles.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

public static partial class WindowFrameService
{
    /// <summary>
    /// Decoded frame bitmaps by style, filled lazily by Source or overwritten by RegisterSource; a
    /// style whose file is missing is never stored, so each later call looks for the file again.
    /// </summary>
    private static readonly Dictionary<WindowFrameStyle, BitmapSource> Sources = [];
    /// <summary>
    /// The adorner currently drawing each window's frame. The ConditionalWeakTables below hold
    /// their window keys weakly, so these entries never keep a closed window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, FrameAdorner> Adorners = [];
    /// <summary>
    /// Wrapping state per window. An entry exists only while the window is wrapped, and queued
    /// callbacks compare against it by reference to ignore hosts that have since been replaced or
    /// removed.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Host> Hosts = [];
    /// <summary>
    /// Window backdrops set aside when chrome opacity drops to zero, tagged with the theme they
    /// were taken under so they are reused only while that theme is still current.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, SuspendedBackdrop> SuspendedBackdrops = [];
    /// <summary>
    /// Used as a set: marks windows whose state, DPI and work-area handlers are already attached.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> BoundedWindows = [];
    private static string PreferencePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2Tool", "window-frame.json");
    private static bool initialized;

    /// <summary>
    /// Raised by Select, by Preview and by the action Preview returns, each time after every open
    /// window has been refreshed.
    /// </summary>
    public static event Action? Changed;
    /// <summary>
    /// Global style; a window's fixed style overrides it, and its fallback style is used only when
    /// this is None.
    /// </summary>
    public static WindowFrameStyle Current { get; private set; }

    /// <summary>
    /// Chrome opacity scales the frame adorner and the surface backdrop. Refresh treats exactly
    /// zero as no frame, and exactly one on a maximized window as a call for an opaque black window
    /// background.
    /// </summary>
    public static void SetChromeOpacity(Window window, double value)
        => window.SetValue(ChromeOpacityProperty, value);

    public static double GetChromeOpacity(Window window)
        => (double)window.GetValue(ChromeOpacityProperty);

    /// <summary>
    /// A window marked as having its own frame is always left unwrapped by Refresh.
    /// </summary>
    public static void SetHasOwnFrame(Window window, bool value)
        => window.SetValue(HasOwnFrameProperty, value);

    public static bool GetHasOwnFrame(Window window)
        => (bool)window.GetValue(HasOwnFrameProperty);

    /// <summary>
    /// The fallback applies only when neither a fixed style nor Current is set.
    /// </summary>
    internal static void SetFallbackFrameStyle(Window window, WindowFrameStyle style)
        => window.SetValue(FallbackFrameStyleProperty, style);

    /// <summary>
    /// A fixed style other than None beats Current. It also lets windows outside the PoE2Tool.UI
    /// namespaces, and MainWindow under MultiToolDark, be framed.
    /// </summary>
    internal static void SetFixedFrameStyle(Window window, WindowFrameStyle style)
        => window.SetValue(FixedFrameStyleProperty, style);

    private static WindowFrameStyle Load()
        => LoadFrom(PreferencePath, ThemePreference.LoadPreset());

    /// <summary>
    /// A missing file gives Dragon for the MultiToolBrand preset and None otherwise. An unreadable
    /// file or bad JSON gives None, and exceptions of other types propagate.
    /// </summary>
    internal static WindowFrameStyle LoadFrom(string path, AppearancePreset preset)
    {
        try
        {
            if (!File.Exists(path))
            {
                return preset == AppearancePreset.MultiToolBrand
                    ? WindowFrameStyle.Dragon
                    : WindowFrameStyle.None;
            }
            var style = JsonSerializer.Deserialize<WindowFrameStyle>(File.ReadAllText(path));
            // Deserializing a JSON number into an enum accepts values the enum doesn't define,
            // such as 99, so those are mapped to None here.
            return Enum.IsDefined(style) ? style : WindowFrameStyle.None;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return WindowFrameStyle.None;
        }
    }

    /// <summary>
    /// Only the first call loads the preference and hooks events; later calls return at once. The
    /// class handler covers every Window, including ones created later, and a theme change
    /// refreshes all open windows.
    /// </summary>
    public static void Initialize()
    {
        if (initialized)
        {
            return;
        }

        initialized = true;
        Current = Load();
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is Window window)
            {
                Refresh(window);
            }
        }));
        ApplicationThemeService.Changed += _ => RefreshAll();
    }

    /// <summary>
    /// Out-of-range values throw before anything is written. If writing or moving the file throws,
    /// the exception propagates and Current stays unchanged.
    /// </summary>
    public static void Select(WindowFrameStyle style)
    {
        if (!Enum.IsDefined(style))
        {
            throw new ArgumentOutOfRangeException(nameof(style));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(PreferencePath)!);
        var temporaryPath = PreferencePath + ".tmp";
        // Writing a .tmp sibling and moving it over the preference file replaces the file in one
        // step, so an interrupted write leaves the previous file intact.
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(style));
        File.Move(temporaryPath, PreferencePath, overwrite: true);
        Current = style;
        RefreshAll();
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns the window's own content while it is wrapped. Once something else has replaced
    /// Window.Content, that new content is returned instead.
    /// </summary>
    internal static object? GetContent(Window window)
        => Hosts.TryGetValue(window, out var host) && ReferenceEquals(window.Content, host.Decorator)
            ? host.Original
            : window.Content;

    /// <summary>
    /// Applies a style to all windows without saving it. The returned action restores the style
    /// that was current when Preview was called, then refreshes and raises Changed again.
    /// </summary>
    internal static Action Preview(WindowFrameStyle style)
    {
        var original = Current;
        Current = style;
        RefreshAll();
        Changed?.Invoke();
        return () =>
        {
            Current = original;
            RefreshAll();
            Changed?.Invoke();
        };
    }

    /// <summary>
    /// Returns the surface padding only while the window's content is still the wrapper, and zero
    /// otherwise.
    /// </summary>
    internal static Thickness GetFrameInsets(Window window)
        => Hosts.TryGetValue(window, out var host) && ReferenceEquals(window.Content, host.Decorator)
            ? host.Surface.Padding
            : new Thickness();

    /// <summary>
    /// Padding that keeps content inside the frame art; every style except None and Onyx shares the
    /// widest insets.
    /// </summary>
    internal static Thickness GetInsetsForStyle(WindowFrameStyle style) => style switch
    {
        WindowFrameStyle.None => new(),
        WindowFrameStyle.Onyx => new(12, 18, 12, 12),
        _ => new(42, 43, 42, 48)
    };

    /// <summary>
    /// Returns the part of the window that the frame mask covers along the row and the column
    /// through point, in window units. Without a mask or a usable host size, the whole window is
    /// returned.
    /// </summary>
    internal static Rect GetResizeBounds(Window window, Point point)
    {
        var whole = new Rect(0, 0, window.ActualWidth, window.ActualHeight);
        if (!Hosts.TryGetValue(window, out var host) || host.RowLeft is null ||
            host.ColumnTop is null || host.Width < 1 || host.Height < 1)
        {
            return whole;
        }

        // The point is mapped onto the mask grid. For example, X 400 in an 800-wide window with
        // host.Width 1600 gives column 800, and the spans found there are scaled back by 800/1600.
        var x = Math.Clamp((int)(point.X * host.Width / Math.Max(1, window.ActualWidth)), 0, host.Width - 1);
        var y = Math.Clamp((int)(point.Y * host.Height / Math.Max(1, window.ActualHeight)), 0, host.Height - 1);
        var xScale = window.ActualWidth / host.Width;
        var yScale = window.ActualHeight / host.Height;
        // A row or column with no visible pixels has RowRight -1 below RowLeft, because of the
        // sentinels UpdateMask maps back; the whole window is returned then.
        return host.RowRight[y] >= host.RowLeft[y] && host.ColumnBottom[x] >= host.ColumnTop[x]
            ? new(host.RowLeft[y] * xScale, host.ColumnTop[x] * yScale,
                (host.RowRight[y] - host.RowLeft[y] + 1) * xScale,
                (host.ColumnBottom[x] - host.ColumnTop[x] + 1) * yScale)
            : whole;
    }

    /// <summary>
    /// While wrapped, the real backgrounds are transparent, so the captured root brush is reported,
    /// or else the captured window brush. Unwrapped, the background of a Border or Panel content is
    /// reported, falling back to Window.Background.
    /// </summary>
    internal static Brush? GetBackground(Window window)
    {
        if (Hosts.TryGetValue(window, out var host))
        {
            return host.RootBackground ?? host.Background;
        }
        return window.Content is Border border
            ? border.Background
            : window.Content is Panel panel
                ? panel.Background
                : window.Background;
    }

    /// <summary>
    /// Walks down from root, at most eight levels, and returns the first Border or Panel with a
    /// visible background. If the walk stops earlier, or the depth limit is reached, the last node
    /// reached is returned. Refresh takes over that element's background.
    /// </summary>
    private static DependencyObject? FindBackdropOwner(DependencyObject root)
    {
        var node = root;
        for (var depth = 0; depth < 8; depth++)
        {
            var background = node switch
            {
                Border border => border.Background,
                Panel panel => panel.Background,
                _ => null
            };
            // A solid brush with zero alpha counts as no background.
            if (background is not null and not SolidColorBrush { Color.A: 0 })
            {
                return node;
            }

            IEnumerable<FrameworkElement> children = node switch
            {
                Decorator { Child: FrameworkElement decoratorChild } => [decoratorChild],
                Panel panel => panel.Children.OfType<FrameworkElement>(),
                _ => []
            };
            // A child is followed only if it fills its parent exactly: no margin, stretch
            // alignment and no fixed size. Inside a Grid it must also start at row 0 and column 0
            // and span every row and column. The first such Border or Panel wins.
            var child = children.FirstOrDefault(child => child.Margin == new Thickness() &&
                child.HorizontalAlignment == HorizontalAlignment.Stretch &&
                child.VerticalAlignment == VerticalAlignment.Stretch && double.IsNaN(child.Width) &&
                double.IsNaN(child.Height) &&
                (node is not Grid grid || Grid.GetRow(child) == 0 && Grid.GetColumn(child) == 0 &&
                    Grid.GetRowSpan(child) >= Math.Max(1, grid.RowDefinitions.Count) &&
                    Grid.GetColumnSpan(child) >= Math.Max(1, grid.ColumnDefinitions.Count)) &&
                child is Border or Panel);
            if (child is null)
            {
                return node;
            }

            node = child;
        }

        return node;
    }

    private static void RefreshAll()
    {
        // There is no window list to walk without an Application.
        if (Application.Current is null)
        {
            return;
        }

        foreach (Window window in Application.Current.Windows)
        {
            Refresh(window);
        }
    }

    /// <summary>
    /// A fixed gradient is used for MultiToolDark. Otherwise the theme's Background brush is used
    /// with its alpha dropped so it is opaque, or a fixed colour if that resource isn't a solid
    /// brush. The solid result is frozen.
    /// </summary>
    internal static Brush CreateOpaqueOverlayBackdrop()
    {
        var theme = ApplicationThemeService.Current;
        if (theme == ApplicationTheme.MultiToolDark)
        {
            return new LinearGradientBrush(Color.FromRgb(16, 9, 7), Color.FromRgb(5, 5, 5), 90);
        }
        var resource = ApplicationThemeService.Resolve("Background", "#FF100907", theme);
        var background = new SolidColorBrush(resource is SolidColorBrush source
            ? Color.FromRgb(source.Color.R, source.Color.G, source.Color.B)
            : Color.FromRgb(16, 9, 7));
        background.Freeze();
        return background;
    }

    /// <summary>
    /// Brings one window in line with the selected style, either unwrapping it completely or
    /// wrapping it and rebuilding frame, backgrounds and mask. It runs on load, on style and theme
    /// changes, on state changes and on root background changes, so each step must be repeatable on
    /// an already wrapped window.
    /// </summary>
    internal static void Refresh(Window window)
    {
        // The adorner holds a style fixed at construction, so it is removed here and recreated at
        // the end of every call.
        if (Adorners.TryGetValue(window, out var oldAdorner))
        {
            if (VisualTreeHelper.GetParent(oldAdorner) is AdornerLayer layer)
            {
                layer.Remove(oldAdorner);
            }
            Adorners.Remove(window);
        }

        // Precedence: a fixed style, then Current, then the window's fallback.
        var fixedStyle = (WindowFrameStyle)window.GetValue(FixedFrameStyleProperty);
        var selectedStyle = fixedStyle != WindowFrameStyle.None
            ? fixedStyle
            : Current != WindowFrameStyle.None
                ? Current
                : (WindowFrameStyle)window.GetValue(FallbackFrameStyleProperty);
        // Any of these conditions means the window must not be framed: zero opacity, no style, its
        // own frame, not loaded, not interactive, or outside the app's UI namespaces unless fixed.
        // The same applies to the two named overlay windows, MainWindow under MultiToolDark unless
        // fixed, a system-drawn border, and non-element content.
        if (GetChromeOpacity(window) == 0 || selectedStyle == WindowFrameStyle.None || GetHasOwnFrame(window) ||
            !window.IsLoaded || !window.IsHitTestVisible || !window.Focusable ||
            fixedStyle == WindowFrameStyle.None &&
                window.GetType().Namespace?.StartsWith("PoE2Tool.UI", StringComparison.Ordinal) != true ||
            window.GetType().Name is "WhiteboardOverlayWindow" or "SelectionWheelOverlayWindow" ||
            fixedStyle == WindowFrameStyle.None && window.GetType().Name == "MainWindow" &&
                ApplicationThemeService.Current == ApplicationTheme.MultiToolDark ||
            window.WindowStyle != WindowStyle.None || window.Content is not UIElement)
        {
            // Undoes every change made while the window was wrapped, restoring the captured
            // brushes, border thickness and caption transforms.
            if (Hosts.TryGetValue(window, out var resettableHost))
            {
                if (resettableHost.RegionApplied)
                {
                    WindowFrameGeometry.ResetNative(window);
                }
                // If something else set Window.Background after it was replaced, that newer brush
                // becomes the one restored.
                if (!ReferenceEquals(window.Background, resettableHost.AppliedBackground))
                {
                    resettableHost.Background = window.Background;
                }
                // The backdrop is stashed so a later wrap can recover it, because the window
                // background is made transparent below.
                if (GetChromeOpacity(window) == 0)
                {
                    SuspendedBackdrops.Remove(window);
                    SuspendedBackdrops.Add(window, new(resettableHost.Background, ApplicationThemeService.Current));
                }
                window.SetCurrentValue(Control.BackgroundProperty, resettableHost.Background);
                if (resettableHost.BackgroundDescriptor is not null)
                {
                    // Unhooked so the root element no longer triggers refreshes for a host that is
                    // being discarded.
                    resettableHost.BackgroundDescriptor.RemoveValueChanged(resettableHost.BackgroundOwner, resettableHost.BackgroundChanged!);
                }
                if (resettableHost.RootBackgroundProperty is { } resettableRootProperty)
                {
                    var currentRootBackground = (Brush?)resettableHost.BackgroundOwner.GetValue(resettableRootProperty);
                    // As with the window background, a root brush set by other code since wrapping
                    // wins over the captured one.
                    if (!ReferenceEquals(currentRootBackground, resettableHost.AppliedRootBackground))
                    {
                        resettableHost.RootBackground = currentRootBackground;
                    }
                    resettableHost.BackgroundOwner.SetCurrentValue(resettableRootProperty, resettableHost.RootBackground);
                }
                if (resettableHost.Original is Border resettableBorder && resettableHost.OriginalBorderThickness is { } resettableInsets)
                {
                    resettableBorder.SetCurrentValue(Border.BorderThicknessProperty, resettableInsets);
                }
                foreach (var (caption, transforms) in resettableHost.Captions)
                {
                    caption.SetCurrentValue(UIElement.RenderTransformProperty, transforms.Base);
                }
                // The original content must leave the surface before it can become Window.Content
                // again, because a WPF element can have only one logical parent. It is put back
                // only if the wrapper is still the content.
                resettableHost.Surface.Child = null;
                if (window.Content == resettableHost.Decorator)
                {
                    window.Content = resettableHost.Original;
                }
                Hosts.Remove(window);
            }
            // Zero opacity on a window that allows transparency also hides the plain window
            // background, stashing it first unless it is already transparent.
            if (GetChromeOpacity(window) == 0 && window.AllowsTransparency)
            {
                if (window.Background is not null and not SolidColorBrush { Color.A: 0 })
                {
                    SuspendedBackdrops.Remove(window);
                    SuspendedBackdrops.Add(window, new(window.Background, ApplicationThemeService.Current));
                }
                window.SetCurrentValue(Control.BackgroundProperty, Brushes.Transparent);
            }
            return;
        }

        // A host is built when none exists or when Window.Content was replaced after wrapping; the
        // stale entry is dropped and the current content is wrapped.
        if (!Hosts.TryGetValue(window, out var host) || !ReferenceEquals(window.Content, host.Decorator))
        {
            Hosts.Remove(window);
            var original = (UIElement)window.Content!;
            // Clearing Content frees the original element to become the surface's child.
            window.Content = null;
            var surface = new FrameSurface
            {
                Child = original
            };
            ApplicationThemeService.SetPreserveAppearance(surface, true);
            var decorator = new AdornerDecorator
            {
                Child = surface,
                ClipToBounds = true
            };
            var originalBackdrop = window.Background;
            // If the window background is transparent because of an earlier zero-opacity pass, the
            // stashed backdrop is taken back, but only while the same theme is active. The stash
            // is cleared in every case.
            if (originalBackdrop is SolidColorBrush { Color.A: 0 } &&
                SuspendedBackdrops.TryGetValue(window, out var suspendedBackdrop) &&
                suspendedBackdrop.Theme == ApplicationThemeService.Current)
            {
                originalBackdrop = suspendedBackdrop.Brush;
            }
            SuspendedBackdrops.Remove(window);
            // Setting AppliedBackground to the window's current brush stops the check further down
            // from overwriting the recovered backdrop with that transparent brush.
            host = new(original, decorator, surface, originalBackdrop)
            {
                AppliedBackground = window.Background
            };
            host.BackgroundOwner = FindBackdropOwner(original);
            // Only Border and Panel backgrounds are taken over; any other owner leaves the root
            // background alone.
            host.RootBackgroundProperty = host.BackgroundOwner is Border ? Border.BackgroundProperty :
                host.BackgroundOwner is Panel ? Panel.BackgroundProperty : null;
            var backgroundProperty = host.RootBackgroundProperty;
            if (backgroundProperty is not null)
            {
                host.RootBackground = (Brush?)host.BackgroundOwner.GetValue(backgroundProperty);
                host.BackgroundDescriptor = DependencyPropertyDescriptor.FromProperty(backgroundProperty,
                    host.BackgroundOwner.GetType());
                // This also fires for the transparent brush that Refresh applies itself. That
                // change, and any change while a refresh is already queued, is ignored. The queued
                // refresh runs only if this host is still the window's host.
                host.BackgroundChanged = (_, _) =>
                {
                    if (ReferenceEquals(host.BackgroundOwner.GetValue(backgroundProperty), host.AppliedRootBackground) ||
                        host.BackgroundPending)
                    {
                        return;
                    }
                    host.BackgroundPending = true;
                    window.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
                    {
                        host.BackgroundPending = false;
                        if (Hosts.TryGetValue(window, out var currentHost) && ReferenceEquals(currentHost, host))
                        {
                            Refresh(window);
                        }
                    });
                };
                host.BackgroundDescriptor.AddValueChanged(host.BackgroundOwner, host.BackgroundChanged);
            }
            // A new size needs the frame redrawn and a new mask, which QueueMask debounces.
            surface.SizeChanged += (_, _) =>
            {
                if (Adorners.TryGetValue(window, out var adorner))
                {
                    adorner.InvalidateVisual();
                }
                QueueMask(window, host);
            };
            Hosts.Add(window, host);
            // Work-area bounds and the state and DPI handlers are attached once per window, even
            // when the host is rebuilt later; the handlers act on the window's live host.
            if (!BoundedWindows.TryGetValue(window, out _))
            {
                BoundedWindows.Add(window, new());
                // Zeroing the cached mask size forces UpdateMask to rebuild even at an unchanged
                // size. Refresh then switches between the maximized black backdrop and the native
                // region.
                window.StateChanged += (_, _) =>
                {
                    if (Hosts.TryGetValue(window, out var current))
                    {
                        current.Width = current.Height = 0;
                        Refresh(window);
                    }
                };
                window.DpiChanged += (_, _) =>
                {
                    if (!Hosts.TryGetValue(window, out var current)) return;
                    current.Width = current.Height = 0;
                    QueueMask(window, current);
                };
                // Attach receives a check that reports whether the window is currently wrapped.
                WindowWorkAreaBounds.Attach(window,
                    () => Hosts.TryGetValue(window, out _));
            }
            window.Content = decorator;
        }

        // A style change also invalidates the cached mask size, so the mask is rebuilt for the new
        // art.
        if (host.Style != selectedStyle)
        {
            host.Style = selectedStyle;
            host.Width = host.Height = 0;
        }
        // A brush that other code put on the window since the last pass becomes the backdrop to
        // paint.
        if (!ReferenceEquals(window.Background, host.AppliedBackground))
        {
            host.Background = window.Background;
        }
        // A maximized window at full opacity gets a black backdrop; otherwise the window itself
        // stays transparent and the surface paints the backdrop.
        host.AppliedBackground = window.WindowState == WindowState.Maximized && GetChromeOpacity(window) == 1
            ? Brushes.Black
            : Brushes.Transparent;
        window.SetCurrentValue(Control.BackgroundProperty, host.AppliedBackground);
        host.Surface.Padding = GetInsetsForStyle(selectedStyle);
        var rootBackgroundProperty = host.RootBackgroundProperty;
        if (rootBackgroundProperty is not null)
        {
            var currentRootBackground = (Brush?)host.BackgroundOwner.GetValue(rootBackgroundProperty);
            if (!ReferenceEquals(currentRootBackground, host.AppliedRootBackground))
            {
                host.RootBackground = currentRootBackground;
            }
            // The transparent root brush is created once per host, so the reference checks above
            // and in BackgroundChanged recognise it as the service's own value.
            host.AppliedRootBackground ??= new SolidColorBrush(Colors.Transparent);
            host.BackgroundOwner.SetCurrentValue(rootBackgroundProperty, host.AppliedRootBackground);
        }
        if (host.Original is Border border)
        {
            // The first thickness is recorded. A later non-zero thickness means other code set a
            // new one, which replaces the record. The border is then zeroed because the frame
            // takes its place.
            if (host.OriginalBorderThickness is null || border.BorderThickness != new Thickness())
            {
                host.OriginalBorderThickness = border.BorderThickness;
            }
            border.SetCurrentValue(Border.BorderThicknessProperty, new Thickness());
        }

        // Layout runs first so the surface's ActualWidth and ActualHeight are current for the
        // brush bounds below.
        window.UpdateLayout();
        Brush? rootBackground;
        // The surface repaints what the replaced backgrounds looked like. A transparent root shows
        // the window backdrop, and a fully opaque solid or gradient root covers it and is used
        // alone. A partly transparent root is layered over the window backdrop, and no root falls
        // back to the window backdrop.
        if (host.RootBackground is SolidColorBrush { Color.A: 0 })
        {
            rootBackground = host.Background?.CloneCurrentValue();
        }
        else if (host.RootBackground is SolidColorBrush { Color.A: 255 } ||
            host.RootBackground is GradientBrush { GradientStops: var stops } && stops.All(s => s.Color.A == 255))
        {
            rootBackground = host.RootBackground.CloneCurrentValue();
        }
        else if (host.RootBackground is { } partial)
        {
            // Absolute bounds of at least 1×1 tie the layered drawing to the current surface size;
            // UpdateMask rebuilds them when that size changes.
            var bounds = new Rect(0, 0, Math.Max(1, host.Surface.ActualWidth), Math.Max(1, host.Surface.ActualHeight));
            var group = new DrawingGroup();
            if (host.Background is { } fill)
            {
                group.Children.Add(new GeometryDrawing(fill.CloneCurrentValue(), null, new RectangleGeometry(bounds)));
            }
            group.Children.Add(new GeometryDrawing(partial.CloneCurrentValue(), null, new RectangleGeometry(bounds)));
            rootBackground = new DrawingBrush(group)
            {
                Viewbox = bounds,
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill
            };
        }
        else
        {
            rootBackground = host.Background?.CloneCurrentValue();
        }
        if (rootBackground is not null)
        {
            // The brush is a clone, so scaling its opacity by the chrome opacity leaves the
            // captured brushes untouched.
            rootBackground.Opacity *= GetChromeOpacity(window);
            rootBackground.Freeze();
        }
        host.Surface.Background = rootBackground;
        var frameSurface = host.Surface;
        window.UpdateLayout();
        // Without an adorner layer no frame or mask is made on this call, though the backgrounds
        // stay replaced.
        if (AdornerLayer.GetAdornerLayer(frameSurface) is not { } adornerLayer)
        {
            return;
        }

        var adorner = new FrameAdorner(frameSurface, selectedStyle)
        {
            Opacity = GetChromeOpacity(window)
        };
        adornerLayer.Add(adorner);
        Adorners.Add(window, adorner);
        // Refresh always builds the full-resolution mask rather than a preview.
        UpdateMask(window, host);
    }

    /// <summary>
    /// Returns null for None or when the image file is missing. Vector styles are rendered by
    /// VectorWindowFrames and bypass the cache.
    /// </summary>
    internal static BitmapSource? Source(WindowFrameStyle style)
    {
        if (style == WindowFrameStyle.None)
        {
            return null;
        }
        if (VectorWindowFrames.Supports(style))
        {
            return VectorWindowFrames.Preview(style);
        }
        if (Sources.TryGetValue(style, out var cached))
        {
            return cached;
        }

        var relativePath = style == WindowFrameStyle.Dragon
            ? "TrustCard/shop/trust-window-frame.png"
            : $"WindowFrames/{style.ToString().ToLowerInvariant()}.png";
        var path = Path.Combine(AppContext.BaseDirectory, "Resources", relativePath);
        if (!File.Exists(path))
        {
            return null;
        }
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file is not kept open. Freezing makes
        // the cached image immutable and usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new(path);
        image.EndInit();
        image.Freeze();
        return Sources[style] = image;
    }

    /// <summary>
    /// Overwrites any cached or loaded image for the style; vector styles never consult this cache.
    /// </summary>
    internal static void RegisterSource(WindowFrameStyle style, BitmapSource source)
        => Sources[style] = source;

    /// <summary>
    /// Slices the frame image on a 5×5 grid and draws only the 16 outer cells, so corners and edge
    /// centres keep their scale while the edges between them stretch or tile. Vector styles are
    /// drawn separately, and a zero-size area or missing image draws nothing.
    /// </summary>
    internal static void Draw(DrawingContext drawing, Size size, WindowFrameStyle style)
    {
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }
        if (VectorWindowFrames.Supports(style))
        {
            VectorWindowFrames.Draw(drawing, size, style);
            return;
        }
        var source = Source(style);
        if (source is null)
        {
            return;
        }

        // Fractions of the image where corners end. For a 1000×1000 non-Dragon, non-Astral image,
        // the source columns are 0, 280, 440, 560, 720, 1000 and the rows are 0, 380, 420, 580,
        // 620, 1000.
        var xFraction = style == WindowFrameStyle.Dragon ? .2 : .28;
        var yFraction = style == WindowFrameStyle.Dragon ? .2 : .38;
        int[] sourceColumns = [0, (int)(source.PixelWidth * xFraction),
            (int)(source.PixelWidth * (style == WindowFrameStyle.Astral ? .36 : .44)),
            (int)(source.PixelWidth * (style == WindowFrameStyle.Astral ? .64 : .56)),
            (int)(source.PixelWidth * (1 - xFraction)), source.PixelWidth];
        int[] sourceRows = [0, (int)(source.PixelHeight * yFraction),
            (int)(source.PixelHeight * (style == WindowFrameStyle.Dragon ? .39 : .42)),
            (int)(source.PixelHeight * (style == WindowFrameStyle.Dragon ? .61 : .58)),
            (int)(source.PixelHeight * (1 - yFraction)), source.PixelHeight];
        // Corner width on screen, capped at a quarter of the window width.
        var sideBase = style switch
        {
            WindowFrameStyle.Onyx => 60,
            WindowFrameStyle.Dragon => 140,
            _ => 100
        };
        var sideWidth = Math.Min(sideBase, size.Width / 4);
        // The caption height keeps the source corner's aspect. With side width 100 and the image
        // above, it is 100·380/280 ≈ 135.7, capped at a quarter of the height; Dragon uses a fixed
        // 70.
        var captionHeight = Math.Min(style == WindowFrameStyle.Dragon ? 70 :
            sideWidth * (source.PixelHeight * yFraction) / (source.PixelWidth * xFraction), size.Height / 4);
        // The middle pieces are sized from the same ratios. In the example, the width is
        // 100·0.12/0.28 ≈ 42.9 and the height is 135.7·0.16/0.38 ≈ 57.1, capped at a sixth of the
        // window.
        var clockWidth = Math.Min(style == WindowFrameStyle.Dragon ? 95
            : sideWidth * (style == WindowFrameStyle.Astral ? .28 : .12) / xFraction, size.Width / 6);
        var clockHeight = Math.Min(style == WindowFrameStyle.Dragon ? 100 : captionHeight * .16 / yFraction,
            size.Height / 6);
        double[] destinationColumns =
        [
            0, sideWidth, (size.Width - clockWidth) / 2, (size.Width + clockWidth) / 2,
            size.Width - sideWidth, size.Width
        ];
        double[] destinationRows = [0, captionHeight, (size.Height - clockHeight) / 2,
            (size.Height + clockHeight) / 2, size.Height - captionHeight, size.Height];
        for (var row = 0; row < 5; row++)
        {
            for (var column = 0; column < 5; column++)
            {
                // Interior cells are skipped; the window content shows through there.
                if (column is > 0 and < 4 && row is > 0 and < 4)
                {
                    continue;
                }
                var piece = new CroppedBitmap(source, new(sourceColumns[column], sourceRows[row],
                    sourceColumns[column + 1] - sourceColumns[column], sourceRows[row + 1] - sourceRows[row]));
                piece.Freeze();
                var destination = new Rect(destinationColumns[column], destinationRows[row],
                    Math.Max(0, destinationColumns[column + 1] - destinationColumns[column]),
                    Math.Max(0, destinationRows[row + 1] - destinationRows[row]));
                // Outside Dragon, the edge stretches between the corners and the middle pieces are
                // tiled from a thin strip instead of stretching the cropped cell.
                var proceduralSide = style != WindowFrameStyle.Dragon &&
                    (column == 1 || column == 3) && (row == 0 || row == 4) ||
                    style != WindowFrameStyle.Dragon && (row == 1 || row == 3) &&
                    (column == 0 || column == 4);
                if (proceduralSide)
                {
                    var vertical = row == 0 || row == 4;
                    // Top and bottom stretches tile a narrow vertical strip as tall as the corner
                    // row, and left and right stretches tile a short horizontal strip as wide as
                    // the corner column. Each strip is at least one pixel thick.
                    var tile = new CroppedBitmap(source, vertical
                        ? new((int)(source.PixelWidth * (style == WindowFrameStyle.Astral ? .305 : .34)),
                            row == 0 ? 0 : sourceRows[4], Math.Max(1, (int)(source.PixelWidth * .025)), sourceRows[1])
                        : new(column == 0 ? 0 : sourceColumns[4], (int)(source.PixelHeight * .39),
                            sourceColumns[1], Math.Max(1, (int)(source.PixelHeight * .02))));
                    tile.Freeze();
                    // The scale makes one tile as tall as the row, or as wide as the column, so it
                    // repeats only along the edge.
                    var scale = vertical ? destination.Height / tile.PixelHeight : destination.Width / tile.PixelWidth;
                    var brush = new ImageBrush(tile)
                    {
                        TileMode = TileMode.Tile,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new(destination.X, destination.Y, tile.PixelWidth * scale, tile.PixelHeight * scale),
                        Stretch = Stretch.Fill
                    };
                    drawing.DrawRectangle(brush, null, destination);
                }
                else
                {
                    drawing.DrawImage(piece, destination);
                }
            }
        }
    }

    /// <summary>
    /// Coalesces many size or DPI events into one queued preview mask. Each preview also restarts a
    /// 160 ms timer, and when the timer finally fires the full-size mask is built. Both steps do
    /// nothing if the window unloaded or its host was replaced in the meantime.
    /// </summary>
    private static void QueueMask(Window window, Host host)
    {
        if (host.MaskPending)
        {
            return;
        }

        host.MaskPending = true;
        window.Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            host.MaskPending = false;
            if (window.IsLoaded && Hosts.TryGetValue(window, out var current) && ReferenceEquals(current, host))
            {
                UpdateMask(window, host, preview: true);
                if (host.ResizeSettleTimer is null)
                {
                    host.ResizeSettleTimer = new(DispatcherPriority.Background, window.Dispatcher)
                    {
                        Interval = TimeSpan.FromMilliseconds(160)
                    };
                    host.ResizeSettleTimer.Tick += SettleMask;
                }
                host.ResizeSettleTimer.Stop();
                host.ResizeSettleTimer.Start();
            }
        });
        return;

        void SettleMask(object? _, EventArgs __)
        {
            host.ResizeSettleTimer!.Stop();
            if (window.IsLoaded && Hosts.TryGetValue(window, out var current) && ReferenceEquals(current, host))
            {
                UpdateMask(window, host, preview: false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the frame mask at the surface's current size: it places caption buttons, renders
    /// the frame, derives extents and sets the opacity mask and native region. The result is cached
    /// by size.
    /// </summary>
    private static void UpdateMask(Window window, Host host, bool preview = false)
    {
        PlaceCaptions(host);
        var width = (int)Math.Ceiling(host.Surface.ActualWidth);
        var height = (int)Math.Ceiling(host.Surface.ActualHeight);
        // The call is skipped at an unchanged size unless a settled call finds only a preview
        // mask. This is why the timer's settle call still rebuilds at full resolution.
        if (width < 1 || height < 1 || host.Width == width && host.Height == height && (preview || !host.MaskIsPreview))
        {
            return;
        }

        // A layered background built for another size is cloned with its viewbox and rectangles
        // set to the new size, so it is not stretched from stale bounds.
        if (host.Surface.Background is DrawingBrush { Viewbox.Size: var viewboxSize } viewboxBrush &&
            viewboxSize != new Size(width, height) && viewboxBrush is
            { Drawing: DrawingGroup, ViewboxUnits: BrushMappingMode.Absolute })
        {
            var currentViewboxBrush = viewboxBrush.CloneCurrentValue();
            currentViewboxBrush.Viewbox = new(0, 0, width, height);
            foreach (var drawing in ((DrawingGroup)currentViewboxBrush.Drawing).Children.OfType<GeometryDrawing>())
            {
                if (drawing.Geometry is RectangleGeometry geometry)
                {
                    geometry.Rect = currentViewboxBrush.Viewbox;
                }
            }
            currentViewboxBrush.Freeze();
            host.Surface.Background = currentViewboxBrush;
        }
        // Preview masks stay small while dragging; settled masks use exact pixels.
        var scale = preview ? Math.Min(1, 480.0 / Math.Max(width, height)) : 1;
        // For 1920×1080, a preview scale of 0.25 gives a 480×270 mask; a surface up to 480 pixels
        // on its longer side is drawn at full size.
        var maskWidth = Math.Max(1, (int)Math.Ceiling(width * scale));
        var maskHeight = Math.Max(1, (int)Math.Ceiling(height * scale));
        var drawingVisual = new DrawingVisual();
        using (var drawing = drawingVisual.RenderOpen())
        {
            drawing.PushTransform(new ScaleTransform((double)maskWidth / width, (double)maskHeight / height));
            Draw(drawing, new(width, height), host.Style);
            drawing.Pop();
        }

        // At 96 DPI, one bitmap pixel equals one device-independent unit of the scaled drawing.
        var target = new RenderTargetBitmap(maskWidth, maskHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(drawingVisual);
        var mask = WindowFrameGeometry.Build(target);
        // The sentinels mark rows and columns with no visible pixel: left and top start past the
        // end, right and bottom at -1.
        var rowLeft = new int[maskHeight];
        Array.Fill(rowLeft, maskWidth);
        var rowRight = new int[maskHeight];
        Array.Fill(rowRight, -1);
        var columnTop = new int[maskWidth];
        Array.Fill(columnTop, maskHeight);
        var columnBottom = new int[maskWidth];
        Array.Fill(columnBottom, -1);
        for (var y = 0; y < maskHeight; y++)
        {
            for (var x = 0; x < maskWidth; x++)
            {
                // Visible holds one entry per mask pixel, row by row; zero means outside the frame
                // shape.
                if (mask.Visible[y * maskWidth + x] == 0)
                {
                    continue;
                }
                rowLeft[y] = Math.Min(rowLeft[y], x);
                rowRight[y] = x;
                columnTop[x] = Math.Min(columnTop[x], y);
                columnBottom[x] = y;
            }
        }
        // Extents are mapped back to surface units. With height 1080 and a 270-row mask, row 100
        // reads mask row 25, and a width factor of 4 turns a left edge of 10 into 40. A right edge
        // of 10 becomes ceil(11·4)-1 = 43, so the last pixel is covered fully.
        host.RowLeft = Enumerable.Range(0, height).Select(y =>
            (int)Math.Floor(rowLeft[y * maskHeight / height] * (double)width / maskWidth)).ToArray();
        host.RowRight = Enumerable.Range(0, height).Select(y =>
            (int)Math.Ceiling((rowRight[y * maskHeight / height] + 1) * (double)width / maskWidth) - 1).ToArray();
        host.ColumnTop = Enumerable.Range(0, width).Select(x =>
            (int)Math.Floor(columnTop[x * maskWidth / width] * (double)height / maskHeight)).ToArray();
        host.ColumnBottom = Enumerable.Range(0, width).Select(x =>
            (int)Math.Ceiling((columnBottom[x * maskWidth / width] + 1) * (double)height / maskHeight) - 1).ToArray();

        var surfaceBounds = new Rect(0, 0, host.Surface.ActualWidth, host.Surface.ActualHeight);
        // The mask image is stretched over the surface bounds; FrameSurface keeps this viewport in
        // step when the surface is arranged at a new size.
        host.Surface.OpacityMask = new ImageBrush(mask.Interior)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new(0, 0, maskWidth, maskHeight),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = surfaceBounds,
            Stretch = Stretch.Fill
        };

        // A maximized window drops the native region and relies on the black or transparent
        // backdrop and the work-area bounds.
        if (window.WindowState == WindowState.Maximized)
        {
            if (host.RegionApplied)
            {
                WindowFrameGeometry.ResetNative(window); host.RegionApplied = false;
            }
            host.AppliedBackground = GetChromeOpacity(window) == 1 ? Brushes.Black : Brushes.Transparent;
            window.SetCurrentValue(Control.BackgroundProperty, host.AppliedBackground);
            WindowWorkAreaBounds.Refresh(window);
        }
        else
        {
            // Once a region has been applied, the flag stays set even if this attempt fails, so
            // teardown still resets it.
            host.RegionApplied = WindowFrameGeometry.ApplyNative(window, host.Surface, mask) || host.RegionApplied;
        }

        // The cache is updated only after a completed build, so skipped or early-returning calls
        // leave it unchanged.
        host.Width = width;
        host.Height = height;
        host.MaskIsPreview = preview;
    }

    /// <summary>
    /// Moves close buttons, or their caption group, that sit near the top-right corner inward so
    /// they clear the frame art. Each is shifted by a translate appended once to its own transform.
    /// </summary>
    private static void PlaceCaptions(Host host)
    {
        foreach (var candidate in host.Original.EnumerateVisualTree().OfType<Button>()
            .Where(b => b.IsVisible && (ToolWindowChrome.GetIsCloseButton(b) ||
                b.Name is "CloseButton" or "CloseOverlayButton" or "CloseWindowButton")))
        {
            FrameworkElement item = candidate;
            if (candidate.Parent is Panel panel)
            {
                if (ToolWindowChrome.GetIsCaptionGroup(panel) ||
                    panel.Children.OfType<Button>().Any(b => b.Name is "MinimizeButton" or "MaximizeButton"))
                {
                    item = panel;
                }
            }
            host.Captions.TryGetValue(item, out var transforms);
            var bounds = item.TransformToAncestor(host.Surface)
                .TransformBounds(new Rect(item.RenderSize));
            // The current adjustment is removed first, so the button's natural position decides
            // the shift and repeated calls don't add up.
            bounds.Offset(-(transforms.Offset?.X ?? 0), -(transforms.Offset?.Y ?? 0));
            var rightMargin = host.Surface.ActualWidth - bounds.Right;
            // Only items within 60 units of the top and 50 of the right edge are adjusted.
            if (bounds.Top > 60 || rightMargin > 50 || item.ActualWidth <= 0)
            {
                continue;
            }

            if (transforms.Offset is null)
            {
                var adjustment = new TranslateTransform();
                var baseTransform = item.RenderTransform;
                item.SetCurrentValue(UIElement.RenderTransformProperty, new TransformGroup
                {
                    Children = { baseTransform, adjustment }
                });
                transforms = (baseTransform, adjustment);
                host.Captions.Add(item, transforms);
            }
            // Outside Onyx, a right margin of 10 gives X = -30, pulling the item 40 units from the
            // edge, and a top of 5 gives Y = 17, pushing it down to 22.
            transforms.Offset!.X = -Math.Max(0, (host.Style == WindowFrameStyle.Onyx ? 16 : 40) - rightMargin);
            transforms.Offset.Y = Math.Max(0, (host.Style == WindowFrameStyle.Onyx ? 8 : 22) - bounds.Top);
        }
    }

    /// <summary>
    /// Yields the node and then its visual descendants depth-first, each parent before its
    /// children.
    /// </summary>
    internal static IEnumerable<DependencyObject> EnumerateVisualTree(this DependencyObject node)
    {
        yield return node;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            foreach (var child in VisualTreeHelper.GetChild(node, i).EnumerateVisualTree())
            {
                yield return child;
            }
        }
    }

    /// <summary>
    /// Border that clips to its arranged size. On a size change it also moves an image opacity
    /// mask's viewport, so the mask fits the new bounds before UpdateMask rebuilds it.
    /// </summary>
    private sealed class FrameSurface : Border
    {
        private readonly RectangleGeometry viewportClip = new();

        public FrameSurface()
        {
            ClipToBounds = true;
            Clip = viewportClip;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var arranged = base.ArrangeOverride(finalSize);
            var viewport = new Rect(arranged);
            if (viewportClip.Rect != viewport)
            {
                viewportClip.Rect = viewport;
                if (OpacityMask is ImageBrush imageBrush)
                {
                    imageBrush.Viewport = viewport;
                }
            }
            return arranged;
        }
    }

    private sealed partial class Host(UIElement original, AdornerDecorator decorator, Border surface, Brush? background)
    {
        /// <summary>
        /// The window's own content, restored on teardown.
        /// </summary>
        public UIElement Original { get; } = original;
        public AdornerDecorator Decorator { get; } = decorator;
        public Border Surface { get; } = surface;
        /// <summary>
        /// Window backdrop to paint on the surface and restore on teardown.
        /// </summary>
        public Brush? Background { get; set; } = background;
        /// <summary>
        /// Captured background of BackgroundOwner, restored on teardown.
        /// </summary>
        public Brush? RootBackground;
        /// <summary>
        /// Brush the service last put on the window, compared by reference to spot changes made by
        /// other code.
        /// </summary>
        public Brush? AppliedBackground { get; set; }
        public Brush? AppliedRootBackground;
        public EventHandler? BackgroundChanged;
        /// <summary>
        /// True while a refresh triggered by a root background change is queued.
        /// </summary>
        public bool BackgroundPending;
        /// <summary>
        /// Border thickness of a Border root, restored on teardown.
        /// </summary>
        public Thickness? OriginalBorderThickness;
        /// <summary>
        /// Caption items with their own transform and the translate added after it.
        /// </summary>
        public Dictionary<FrameworkElement, (Transform? Base, TranslateTransform? Offset)> Captions { get; } = [];
        /// <summary>
        /// True while a mask build is queued.
        /// </summary>
        public bool MaskPending;
        /// <summary>
        /// True once a native region has been applied and must be reset on teardown or maximize.
        /// </summary>
        public bool RegionApplied;
        /// <summary>
        /// True when the cached mask was built at preview resolution.
        /// </summary>
        public bool MaskIsPreview;
        /// <summary>
        /// Surface size in whole units that the current mask was built for; zero forces a rebuild.
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// Per surface row, the leftmost and rightmost visible units, and per column, the top and
        /// bottom ones.
        /// </summary>
        public int[]? RowLeft, RowRight, ColumnTop, ColumnBottom;
        /// <summary>
        /// Style the host was last built for.
        /// </summary>
        public WindowFrameStyle Style;
    }

    /// <summary>
    /// A stashed window backdrop and the theme active when it was stashed.
    /// </summary>
    private sealed record SuspendedBackdrop(Brush? Brush, ApplicationTheme Theme);

    /// <summary>
    /// Paints the frame over the surface without taking input or focus; its opacity is the chrome
    /// opacity at the time it was created.
    /// </summary>
    private sealed class FrameAdorner : Adorner
    {
        private readonly WindowFrameStyle style;
        public FrameAdorner(UIElement element, WindowFrameStyle style) : base(element)
        {
            this.style = style;
            IsHitTestVisible = false;
            Focusable = false;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
            ApplicationThemeService.SetPreserveAppearance(this, true);
        }

        protected override void OnRender(DrawingContext drawingContext)
            => WindowFrameService.Draw(drawingContext, AdornedElement.RenderSize, style);
    }
}
