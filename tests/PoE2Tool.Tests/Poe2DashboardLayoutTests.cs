using PoE2Tool.UI.Theming;

namespace PoE2Tool.Tests;

public class Poe2DashboardLayoutTests
{
    /// <summary>
    /// 900 pixels hold 5 columns of 180, and 5 × 180 = 900.
    /// </summary>
    [Fact]
    public void Fit_SharesTheViewportWidthAmongTheColumns()
        => Assert.Equal((5, 180.0), Poe2DashboardLayout.Fit(900));
}
