using System.Windows;

namespace PoE2Tool.UI.Theming;

public static partial class BusyIndicatorMotion
{
    /// <summary>
    /// The inverse of Unregister. Loaded fires again after re-parenting, so the weak reference is
    /// added once and the window handlers move only when the host window changes.
    /// </summary>
    private static void Register(FrameworkElement element)
    {
        var state = States.GetValue(element, static _ => new State());
        if (state.Reference is null)
        {
            state.Reference = new(element);
            Loaded.Add(state.Reference);
        }

        var window = Window.GetWindow(element);
        if (!ReferenceEquals(state.Window, window))
        {
            if (state.Window is { } previous)
            {
                previous.StateChanged -= HostStateChanged;
                previous.Closed -= HostClosed;
            }
            state.Window = window;
            if (window is not null)
            {
                window.StateChanged += HostStateChanged;
                window.Closed += HostClosed;
            }
        }

        RefreshForPreference(element, SystemParameters.ClientAreaAnimation);
    }
}
