/*
 * Keeps the appearance gallery window and other app windows from being shown together. Initialize
 * registers a class handler for Window Loaded. Each window is tracked once, and Present runs on
 * its load, activation and becoming visible. When the gallery comes forward, other visible
 * PoE2Tool.UI windows are hidden, apart from the main window and ConnectionRequiredWindow. When
 * another qualifying window comes forward, the gallery is hidden, and windows owned by the gallery
 * are exempt.
 */
using System.Windows;

namespace PoE2Tool.UI.Theming;

/// <summary>Keeps the owned catalog as the only workspace forward during runtime use.</summary>
public static class StyleWindowCoordinator
{
    /// <summary>
    /// The weak table lets closed windows be collected while still stopping a window from being
    /// subscribed twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> Tracked = new();
    /// <summary>
    /// Hiding a window can raise Activated or IsVisibleChanged on other windows; while this flag is
    /// set, those nested Present calls return immediately.
    /// </summary>
    private static bool changing;

    internal static void Initialize()
    {
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                                          new RoutedEventHandler((sender, args) =>
        {
            if (sender is not Window window || Tracked.TryGetValue(window, out _)) return;
            Tracked.Add(window, new object());
            window.Activated += (_, _) => Present(window);
            window.IsVisibleChanged += (_, _) => { if (window.IsVisible) Present(window); };
            Present(window);
        }));
    }

    private static void Present(Window window)
    {
        var main = Application.Current?.MainWindow;
        // The main window, hidden windows, windows outside PoE2Tool.UI namespaces and the listed
        // dialog-like windows never trigger the switch.
        if (changing || main is null || window == main || !window.IsVisible ||
            window.GetType().Namespace?.StartsWith("PoE2Tool.UI") != true ||
            window.GetType().Name == "PoeMessageBoxWindow" ||
            window.GetType().Name == "InventoryScanProgressWindow" ||
            window.GetType().Name == "EconomyUpgradeToastWindow" ||
            window.GetType().Name == "ConnectionRequiredWindow")
            return;
        var appearance = Application.Current!.Windows.OfType<Window>().FirstOrDefault(w =>
            w.GetType().Name == "AppearanceGalleryWindow" && w.IsVisible);
        if (appearance is null) return;
        // Walks the whole owner chain, so dialogs opened from the gallery, even indirectly, leave
        // it visible.
        for (var owner = window.Owner; owner is not null; owner = owner.Owner)
            if (owner == appearance) return;
        changing = true;
        try
        {
            if (window == appearance)
            {
                foreach (var other in Application.Current.Windows.OfType<Window>().ToArray())
                    if (other != main && other != appearance && other.IsVisible &&
                        other.GetType().Namespace?.StartsWith("PoE2Tool.UI") == true &&
                        other.GetType().Name != "ConnectionRequiredWindow")
                        other.Hide();
            }
            else appearance.Hide();
        }
        finally { changing = false; }
    }
}
