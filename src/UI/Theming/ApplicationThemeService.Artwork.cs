/*
 * Swaps illustrated artwork for replacement icons and the canvas surface across every open window,
 * and recolors brushes the theme service has already overridden. RefreshArtwork walks each
 * window's visual children, popup content and logical children once, first undoing earlier artwork
 * overrides on each element and then applying them again under the current preset, before raising
 * ArtworkChanged. Override records live in the States table and Tracked list declared in the other
 * part of this class. RecolorTrackedBrushes rewrites the applied values of role-tagged records in
 * place, without restoring the tree.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;

namespace PoE2Tool.UI.Theming;
public static partial class ApplicationThemeService
{
    /// <summary>
    /// One property write made by the theme service: the value before it, the value written,
    /// whether the old value was a local value, and an optional role that RecolorTrackedBrushes
    /// uses to pick a new value.
    /// </summary>
    private sealed record Override(DependencyProperty Property, object? Original, object? Applied, bool WasLocal, string? Role = null);
    /// <summary>
    /// Per-element state: the override records, plus flags set while a Source change handler is
    /// attached, while a deferred Source replacement is pending, and while the element's weak
    /// reference sits in the Tracked list.
    /// </summary>
    private sealed class ElementState { public List<Override> Values { get; } = []; public bool SourceWatching; public bool SourceQueued; public bool Tracked; }
    /// <summary>Raised after illustrated artwork has been reapplied across all open windows.</summary>
    public static event Action? ArtworkChanged;
    /// <summary>
    /// The core runs before the event, so handlers see artwork that is already updated.
    /// </summary>
    public static void RefreshArtwork() { RefreshArtworkCore(); ArtworkChanged?.Invoke(); }
    private static void RefreshArtworkCore()
    { var visited = new HashSet<DependencyObject>(); foreach (Window window in Application.Current.Windows) Artwork(window, visited); }
    /// <summary>
    /// The visited set stops a node reachable by both a visual and a logical path from being
    /// processed twice.
    /// </summary>
    private static void Artwork(DependencyObject node, HashSet<DependencyObject> visited)
    {
        if (!visited.Add(node)) return;
        if (node is FrameworkElement element) { RestoreArtwork(element); ApplyArtwork(element); }
        // Popup content is not among the popup's visual children, so it is followed explicitly.
        if (node is System.Windows.Media.Visual)
            for (int index = 0; index < VisualTreeHelper.GetChildrenCount(node); index++) Artwork(VisualTreeHelper.GetChild(node, index), visited);
        if (node is Popup popup && popup.Child is not null) Artwork(popup.Child, visited);
        foreach (object? child in LogicalTreeHelper.GetChildren(node))
            if (child is DependencyObject dependency) Artwork(dependency, visited);
    }
    /// <summary>
    /// Undoes only image-source writes and overrides whose original value was an ImageBrush; colour
    /// and font overrides stay. It walks from the end so RemoveAt never shifts an entry still to be
    /// visited. A property whose current value no longer equals Applied was changed elsewhere, so
    /// it is left as it is, but its record is still dropped.
    /// </summary>
    private static void RestoreArtwork(FrameworkElement element)
    {
        if (!States.TryGetValue(element, out var state)) return;
        // While restoring is true, ImageSourceChanged ignores the Source writes made here; the
        // previous value is saved so nested calls leave it as they found it.
        bool wasRestoring = restoring; restoring = true;
        try
        {
            for (int index = state.Values.Count - 1; index >= 0; index--)
            {
                var value = state.Values[index];
                if (value.Property != Image.SourceProperty && value.Original is not ImageBrush) continue;
                if (Equals(element.GetValue(value.Property), value.Applied))
                {
                    if (value.WasLocal) element.SetCurrentValue(value.Property, value.Original);
                    else element.ClearValue(value.Property);
                }
                state.Values.RemoveAt(index);
            }
        }
        finally { restoring = wasRestoring; }
    }
    /// <summary>
    /// Matches on the runtime type name of the hosting window; elements in such a window keep their
    /// own artwork.
    /// </summary>
    internal static bool IsIndependentPresentation(FrameworkElement element)
        => Window.GetWindow(element)?.GetType().Name == "TrustPanelWindow";
    private static void ApplyArtwork(FrameworkElement element)
    {
        // Nothing is replaced unless one of the two icon presets is on, and elements marked
        // PreserveAppearance or hosted in an independent window are skipped.
        if (!(AppearancePresets.UseNoAiIcons || AppearancePresets.UseMultiToolIcons) || GetPreserveAppearance(element) || IsIndependentPresentation(element)) return;
        if (element is Image image && AppearancePresets.IsIllustration(image.Source))
            OverrideValue(image, Image.SourceProperty, NavigationArtwork.ReplacementIcon(image), allowExpression: true);
        // Case order matters: Panel and Border are tested before Control, and any other element
        // type has no background checked here.
        DependencyProperty? property = element switch { Panel => Panel.BackgroundProperty, Border => Border.BackgroundProperty, Control => Control.BackgroundProperty, _ => null };
        if (property is not null && element.GetValue(property) is ImageBrush brush && AppearancePresets.IsIllustration(brush.ImageSource))
            OverrideValue(element, property, SiteSurface.Canvas, role: "Canvas");
    }
    /// <summary>
    /// Walks tracked elements newest first, dropping dead references and duplicates. Only records
    /// with a role whose property still holds the applied value are rewritten. "Canvas" gets the
    /// current canvas, a solid original is remapped through MapColor with the record's role, a
    /// gradient original becomes one solid colour at its highest stop alpha, and any other original
    /// is skipped.
    /// </summary>
    private static void RecolorTrackedBrushes()
    {
        var owners = new HashSet<FrameworkElement>();
        for (int reference = Tracked.Count - 1; reference >= 0; reference--)
        {
            // owners.Add fails for an element already seen, so a second reference to it is
            // removed.
            if (!Tracked[reference].TryGetTarget(out var element) || !owners.Add(element)) { Tracked.RemoveAt(reference); continue; }
            if (!States.TryGetValue(element, out var state)) continue;
            for (int index = 0; index < state.Values.Count; index++)
            {
                var value = state.Values[index];
                if (value.Role is null || !Equals(element.GetValue(value.Property), value.Applied)) continue;
                object? replacement = value.Role == "Canvas" ? SiteSurface.Canvas : value.Original switch
                {
                    SolidColorBrush brush => FrozenBrush(MapColor(brush.Color, value.Role)),
                    GradientBrush gradient => FrozenBrush(AppearancePresets.IsClean ? AppearancePresets.Palette.surface with { A = gradient.GradientStops.Max(stop => stop.Color.A) }
                        : System.Windows.Media.Color.FromArgb(gradient.GradientStops.Max(stop => stop.Color.A), 17, 16, 14)),
                    _ => null
                };
                if (replacement is null) continue;
                element.SetCurrentValue(value.Property, replacement);
                // Applied is updated so later Restore comparisons match the new brush instead of
                // treating it as a foreign change.
                state.Values[index] = value with { Applied = replacement };
            }
        }
    }
}
