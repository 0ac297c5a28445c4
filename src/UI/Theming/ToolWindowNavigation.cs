/*
 * Uses the mouse back and forward buttons to move between the main window and the application's
 * secondary windows, provided the main window's type is PoE2Tool.UI.MainWindow. Windows outside
 * the PoE2Tool.UI namespace, windows marked as standalone overlays and five named window types are
 * excluded. When a qualifying window first loads, it is tracked and its owner's forward history is
 * cleared. XButton1 in a secondary window hides it and activates its owner, pushing it onto the
 * owner's forward stack. XButton2 pops that stack and either reshows the most recent window that
 * has not closed, modally if it was hidden while modal, or runs a callback recorded with
 * RecordForward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace PoE2Tool.UI.Theming;

public static class ToolWindowNavigation
{
    public static readonly DependencyProperty IsStandaloneOverlayProperty = DependencyProperty.RegisterAttached(
        "IsStandaloneOverlay",
        typeof(bool),
        typeof(ToolWindowNavigation),
        new PropertyMetadata(false));

    private static readonly ConditionalWeakTable<Window, History> Histories = new();
    private static readonly ConditionalWeakTable<Window, Entry> Entries = new();

    public static bool GetIsStandaloneOverlay(DependencyObject target) => (bool)target.GetValue(IsStandaloneOverlayProperty);

    public static void SetIsStandaloneOverlay(DependencyObject target, bool value) => target.SetValue(IsStandaloneOverlayProperty, value);

    /// <summary>
    /// Class handlers apply to every Window instance, including windows created before this call;
    /// each call registers another pair of handlers.
    /// </summary>
    internal static void Initialize()
    {
        EventManager.RegisterClassHandler(
            typeof(Window),
            UIElement.PreviewMouseDownEvent,
            new MouseButtonEventHandler(OnMouseDown));
        EventManager.RegisterClassHandler(
            typeof(Window),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, args) =>
            {
                // The exclusion tests match those in OnMouseDown; skipping windows already in
                // Entries means the history is cleared only on a window's first load.
                if (sender is not Window window || Application.Current?.MainWindow is not { } main ||
                    main.GetType().FullName != "PoE2Tool.UI.MainWindow" ||
                    ReferenceEquals(window, main) ||
                    window.GetType().Namespace?.StartsWith("PoE2Tool.UI") != true ||
                    GetIsStandaloneOverlay(window) ||
                    window.GetType().Name is "PoeMessageBoxWindow" or "HotkeyCaptureWindow" or "KeyboardLayoutOverlayWindow" or "LootFilterOverlayWindow" or "WhiteboardOverlayWindow" ||
                    Entries.TryGetValue(window, out _))
                {
                    return;
                }

                Track(window);
                // Opening a new window starts a fresh path, so forward entries recorded for its
                // owner are dropped, much like a browser does after new navigation.
                Histories.Remove(window.Owner ?? main);
            }));
    }

    /// <summary>
    /// Each window gets one cached Entry, reused across Back calls, whose Closed flag is set by a
    /// single Closed handler.
    /// </summary>
    private static Entry Track(Window window) => Entries.GetValue(window, w =>
    {
        var entry = new Entry { Window = w };
        w.Closed += (_, _) => entry.Closed = true;
        return entry;
    });

    private static void OnMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (e.Handled || sender is not Window window || Application.Current?.MainWindow is not { } main ||
            main.GetType().FullName != "PoE2Tool.UI.MainWindow")
        {
            return;
        }

        if (ReferenceEquals(window, main))
        {
            // The main window has no owner to go back to, so only forward is handled there.
            if (e.ChangedButton == MouseButton.XButton2 && CanForward(main))
            {
                e.Handled = true;
                Forward(main);
            }

            return;
        }

        var windowType = window.GetType();
        var standaloneOverlay = windowType.Namespace?.StartsWith("PoE2Tool.UI") != true ||
            GetIsStandaloneOverlay(window) ||
            windowType.Name is "PoeMessageBoxWindow" or "HotkeyCaptureWindow" or "KeyboardLayoutOverlayWindow" or "LootFilterOverlayWindow" or "WhiteboardOverlayWindow";
        if (standaloneOverlay)
        {
            return;
        }

        if (e.ChangedButton == MouseButton.XButton1)
        {
            e.Handled = true;
            Back(window, main);
        }
        else if (e.ChangedButton == MouseButton.XButton2 && CanForward(window))
        {
            e.Handled = true;
            Forward(window);
        }
    }

    public static void Back(Window window, Window fallback)
    {
        var owner = window.Owner ?? fallback;
        var entry = Track(window);
        // When the thread is modal at hide time, Forward later reshows the window with ShowDialog.
        entry.Modal = ComponentDispatcher.IsThreadModal;
        // The same Entry can end up on the stack more than once; Forward skips copies whose window
        // has closed.
        Histories.GetOrCreateValue(owner).Forward.Push(entry);
        window.Hide();
        if (!owner.IsVisible)
        {
            ShowForNavigation(owner);
        }

        owner.Activate();
    }

    public static void RecordForward(Window owner, Action resume)
    {
        // Callback entries have no window, so nothing ever marks them closed and CanForward always
        // counts them.
        Histories.GetOrCreateValue(owner).Forward.Push(new Entry { Resume = resume });
    }

    /// <summary>
    /// Looks at the whole stack rather than only the top, because Forward discards closed entries
    /// on its way down.
    /// </summary>
    public static bool CanForward(Window owner) =>
        Histories.TryGetValue(owner, out var history) && history.Forward.Any(x => !x.Closed);

    /// <summary>
    /// ShowActivated is forced to true so the reshown window takes focus; ShowDialog blocks until
    /// the dialog ends, and the old value is restored only if the window has not closed by then.
    /// </summary>
    private static void ShowForNavigation(Window window, bool modal = false)
    {
        var previous = window.ShowActivated;
        var entry = Track(window);

        window.SetCurrentValue(Window.ShowActivatedProperty, true);
        try
        {
            if (modal)
            {
                window.ShowDialog();
                return;
            }

            window.Show();
            window.Activate();
        }
        finally
        {
            if (!entry.Closed)
            {
                window.SetCurrentValue(Window.ShowActivatedProperty, previous);
            }
        }
    }

    public static void Forward(Window owner)
    {
        if (!Histories.TryGetValue(owner, out var history))
        {
            return;
        }

        // Discards closed or empty entries and stops after the first usable one, so each press
        // moves one step; when an entry has a callback, the callback is used instead of reshowing
        // a window.
        while (history.Forward.TryPop(out var entry))
        {
            if (entry.Closed || entry.Resume is null && entry.Window is null)
            {
                continue;
            }

            if (entry.Resume is not null)
            {
                entry.Resume();
            }
            else
            {
                ShowForNavigation(entry.Window!, entry.Modal);
            }

            break;
        }
    }

    private sealed class History
    {
        /// <summary>
        /// Last in, first out: the most recently hidden window comes back first.
        /// </summary>
        public readonly Stack<Entry> Forward = new();
    }

    private sealed class Entry
    {
        public Window? Window;
        public Action? Resume;
        public bool Modal;
        public bool Closed;
    }
}
