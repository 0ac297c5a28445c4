/*
 * Writes the first-run appearance settings into a settings directory: the Classic theme with the
 * brand preset, a dashboard view-mode record and the logo window frame.
 */
using System.IO;
using System.Text.Json;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Installer-only initial preferences.
/// </summary>
internal static class InstallationAppearanceDefaults
{
    internal static void SaveTo(string settingsDirectory)
    {
        ThemePreference.SaveTo(ApplicationTheme.Classic, Path.Combine(settingsDirectory, "application-theme.json"),
            AppearancePreset.MultiToolBrand);
        Write("dashboard-view-mode.json", new { Name = "MultiTool", DefaultDashboard = true, Amount = 2 }, settingsDirectory);
        Write("window-frame.json", WindowFrameStyle.MultiToolLogo, settingsDirectory);
    }

    /// <summary>
    /// Serialises the value to a .tmp sibling, then moves it over the target with overwrite, so the
    /// target is replaced in one step rather than written in place.
    /// </summary>
    private static void Write<T>(string name, T value, string settingsDirectory)
    {
        string path = Path.Combine(settingsDirectory, name);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value));
        File.Move(path + ".tmp", path, true);
    }
}
