/*
 * Remembers the size and position of selected borderless overlay windows. The data lives in one
 * JSON file per window type under LocalApplicationData\PoE2Tool\overlay-placement. Attach and
 * Restore get or create one instance per window and push the saved bounds onto it, then call
 * WindowViewport.Fit. A caller takes Bounds before the user moves or resizes the window and passes
 * it to Save afterwards; Save writes only when something changed. File errors are swallowed, so
 * placement memory stays optional.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

/// <summary>Per-overlay placement memory, stored as a small file under local application data.</summary>
internal sealed class OverlayWindowPlacement
{
    /// <summary>
    /// A ConditionalWeakTable does not keep the window alive, so each placement object is dropped
    /// along with its window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, OverlayWindowPlacement> Placements = [];

    private readonly Window window;
    private readonly string path;
    /// <summary>
    /// An all-null record means nothing is known yet, and Apply treats it as nothing to restore.
    /// </summary>
    private Placement saved = new(null, null, null, null);

    private OverlayWindowPlacement(Window window)
    {
        this.window = window;
        // The file name comes from the window's type name, so every window of the same type reads
        // and writes the same file.
        path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PoE2Tool", "overlay-placement", window.GetType().Name + ".json");
        try
        {
            // Missing, unreadable or malformed files leave the empty default in place; a JSON null
            // does too.
            if (File.Exists(path))
                saved = JsonSerializer.Deserialize<Placement>(File.ReadAllText(path)) ?? saved;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    /// <summary>
    /// Only windows with no border chrome whose type name is listed take part; for all others
    /// Attach returns null and Restore does nothing.
    /// </summary>
    private static bool UsesSharedPlacement(Window window) => window.WindowStyle == WindowStyle.None && window.GetType().Name is
        "BuildItemCompareOverlayWindow" or "ClassWheelOverlayWindow" or "LootFilterOverlayWindow" or "InstillingCalculatorOverlayWindow" or
        "PublicStashSnapshotOverlayWindow" or "PublicStashTrackerOverlayWindow" or "QuickUpgradeProfilePickerWindow" or
        "QuickUpgradeProfileWeightsEditorWindow" or "WellOfSoulsOverlayWindow" or "BuildCharacterWindow" or "TrustPanelWindow" or
        "ServiceBoardWindow" or "SettingsWindow";

    internal static OverlayWindowPlacement? Attach(Window window)
    {
        if (!UsesSharedPlacement(window)) return null;
        var placement = Placements.GetValue(window, owner => new OverlayWindowPlacement(owner));
        // Applying is deferred to Loaded priority, so the saved bounds land after layout starts;
        // they are applied only if the window is visible by then.
        window.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
        {
            if (window.IsVisible && placement.Apply()) WindowViewport.Fit(window);
        }));
        return placement;
    }

    internal static void Restore(Window window)
    {
        if (!UsesSharedPlacement(window)) return;
        var placement = Placements.GetValue(window, owner => new OverlayWindowPlacement(owner));
        // Applies at once; WindowViewport.Fit runs only when the window has already loaded and
        // something was applied.
        if (placement.Apply() && window.IsLoaded) WindowViewport.Fit(window);
    }

    private bool Apply()
    {
        // Records compare by value, so this checks for the empty record; a maximised or minimised
        // window is left alone.
        if (window.WindowState != WindowState.Normal || saved == new Placement(null, null, null, null))
            return false;
        // A null or non-positive width is skipped. Other values are clamped to the window's
        // limits: a saved 2000 with MaxWidth 1600 becomes 1600.
        if (saved.Width is > 0 and var width)
            window.SetCurrentValue(FrameworkElement.WidthProperty,
                Math.Clamp(width, window.MinWidth, window.MaxWidth));
        if (saved.Height is > 0 and var height)
            window.SetCurrentValue(FrameworkElement.HeightProperty,
                Math.Clamp(height, window.MinHeight, window.MaxHeight));
        // Position is restored only when both coordinates are known. Manual startup location stops
        // WPF from replacing them with a centred position.
        if (saved.Left is { } left && saved.Top is { } top)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.SetCurrentValue(Window.LeftProperty, left);
            window.SetCurrentValue(Window.TopProperty, top);
        }
        return true;
    }

    internal static Rect Bounds(Window window) => new(window.Left, window.Top,
        window.ActualWidth, window.ActualHeight);

    /// <summary>
    /// Changes smaller than 0.5 on every edge count as no change. A pure move keeps the previously
    /// saved size, which may still be null.
    /// </summary>
    internal void Save(Rect before)
    {
        if (window.WindowState != WindowState.Normal) return;
        var after = Bounds(window);
        // Left or Top can be NaN before a window has been positioned, and such bounds are not
        // worth saving.
        if (!double.IsFinite(after.X) || !double.IsFinite(after.Y)) return;
        var moved = Math.Abs(before.X - after.X) > 0.5 || Math.Abs(before.Y - after.Y) > 0.5;
        var resized = Math.Abs(before.Width - after.Width) > 0.5 ||
            Math.Abs(before.Height - after.Height) > 0.5;
        if (!moved && !resized) return;
        saved = new Placement(after.Left, after.Top,
            resized ? after.Width : saved.Width, resized ? after.Height : saved.Height);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The temporary name includes the process id, so two running instances do not share a
            // temporary file. The overwriting move means a failed write leaves the old file
            // intact.
            var temporary = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(saved));
            File.Move(temporary, path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Each null field means that value was never captured.
    /// </summary>
    private sealed record Placement(double? Left, double? Top, double? Width, double? Height);
}
