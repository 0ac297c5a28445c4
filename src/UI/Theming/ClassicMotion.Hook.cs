using System.Windows;
using System.Windows.Controls;

namespace PoE2Tool.UI.Theming;

public static partial class ClassicMotion
{
    /// <summary>
    /// Subscribes the hover, focus, unload and tab handlers. Each handler is removed before it is
    /// added, so calling this on every Loaded never stacks them.
    /// </summary>
    internal static void Hook(FrameworkElement element)
    {
        if (element is not Control control) return;
        control.MouseEnter -= OnHoverChanged;
        control.MouseEnter += OnHoverChanged;
        control.MouseLeave -= OnHoverChanged;
        control.MouseLeave += OnHoverChanged;
        control.IsKeyboardFocusWithinChanged -= OnFocusChanged;
        control.IsKeyboardFocusWithinChanged += OnFocusChanged;
        control.Unloaded -= OnControlUnloaded;
        control.Unloaded += OnControlUnloaded;
        if (control is not TabControl tabs) return;
        tabs.SelectionChanged -= OnTabChanged;
        tabs.SelectionChanged += OnTabChanged;
    }
}
