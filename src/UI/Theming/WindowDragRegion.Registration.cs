using System.Windows;

namespace PoE2Tool.UI.Theming;

public static partial class WindowDragRegion
{
    private sealed partial class Registration
    {
        /// <summary>The window's bounds when the current move or resize began.</summary>
        private Rect beforeInteraction;
    }
}
