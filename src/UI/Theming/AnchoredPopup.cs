/*
 * Places a Popup beside or around a target element using custom placements, and keeps it placed
 * while the target's window moves, resizes or updates layout. Configure can be called repeatedly
 * on the same popup. Each call replaces the placement callback, but window tracking is hooked at
 * most once per popup. Reposition makes WPF rerun the placement by nudging HorizontalOffset and
 * then restoring it.
 */
using System.Windows;
using System.Windows.Controls.Primitives;

namespace PoE2Tool.UI.Theming;
public static class AnchoredPopup
{
    /// <summary>
    /// Records popups whose window tracking is already hooked. Weak keys let a popup be collected
    /// without being removed from here.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Popup, object> Attached = [];
    /// <summary>
    /// With beside set, the choices are right of the target, then left, with top edges aligned.
    /// Otherwise they are centred below, then above. WPF uses the first choice that fits on screen.
    /// </summary>
    internal static CustomPopupPlacement[] Positions(Size popup, Size target, bool beside, double gap)
        => beside ? [new(new(target.Width + gap, 0), PopupPrimaryAxis.Vertical), new(new(-popup.Width - gap, 0), PopupPrimaryAxis.Vertical)]
        : [new(new((target.Width-popup.Width)/2, target.Height+gap), PopupPrimaryAxis.Horizontal), new(new((target.Width-popup.Width)/2, -popup.Height-gap), PopupPrimaryAxis.Horizontal)];
    public static void Configure(Popup popup, UIElement target, bool beside = false, double gap = 6, bool preferLeft = false)
    {
        popup.PlacementTarget = target;
        popup.HorizontalOffset = popup.VerticalOffset = 0;
        popup.CustomPopupPlacementCallback = (size, anchor, _) => { var choices = Positions(size, anchor, beside, gap); if (beside && preferLeft) Array.Reverse(choices); return choices; };
        popup.Placement = PlacementMode.Custom;
        if (Attached.TryGetValue(popup, out _)) { Reposition(popup); return; }
        // A target that is not yet in a window gets no tracking of window moves, resizes or
        // layout until a later call finds its window.
        if (Window.GetWindow(target) is not {} owner) return;
        Attached.Add(popup, new());
        Point? lastOrigin = null, lastCorner = null;
        EventHandler layout = (_, _) => {
            if (!(popup.IsOpen && popup.PlacementTarget is FrameworkElement anchor && anchor.IsVisible)) return;
            var origin = anchor.PointToScreen(new(0,0));
            var corner = anchor.PointToScreen(new(anchor.ActualWidth, anchor.ActualHeight));
            // LayoutUpdated fires for any layout pass in the window, so Reposition runs only when
            // the target's screen corners have actually changed.
            if (lastOrigin == origin && lastCorner == corner) return;
            lastOrigin = origin; lastCorner = corner; Reposition(popup);
        };
        EventHandler move = (_, _) => Reposition(popup);
        SizeChangedEventHandler resize = (_, _) => Reposition(popup);
        owner.LocationChanged += move; owner.SizeChanged += resize; owner.LayoutUpdated += layout;
        // On close, the handlers are detached and the popup is closed, so the window's events stop
        // calling Reposition.
        owner.Closed += (_, _) => { owner.LocationChanged -= move; owner.SizeChanged -= resize; owner.LayoutUpdated -= layout; popup.IsOpen = false; };
    }
    public static void Reposition(Popup popup)
    {
        if (!popup.IsOpen) return;
        var offset = popup.HorizontalOffset;
        popup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset + 0.01);
        popup.SetCurrentValue(Popup.HorizontalOffsetProperty, offset);
    }
}
