using System.Windows;

namespace PoE2Tool.UI.Theming;

/// <summary>Width policy for the PoE 2 management dashboards' equally sized cards.</summary>
public static class Poe2DashboardLayout
{
    /// <summary>
    /// Favourites uses a responsive card grid. The columns share the viewport width equally
    /// instead of centring a shared maximum-width wrapper with unused space at either side.
    /// </summary>
    public static (int Columns, double CardWidth) Fit(double viewportWidth)
    {
        if (!double.IsFinite(viewportWidth) || viewportWidth <= 0) return (1, 0);
        int columns = Math.Clamp((int)(viewportWidth / 172), 1, 7);
        return (columns, viewportWidth / columns);
    }
}
