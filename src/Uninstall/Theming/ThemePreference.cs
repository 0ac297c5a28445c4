/*
 * Saves the theme and appearance preset as JSON in the user's local application data folder and
 * reads them back. When the file is missing, unreadable or malformed, fixed defaults are returned
 * instead.
 */
namespace PoE2Tool.UI.Theming;

using System.Text.Json;

public static class ThemePreference
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PoE2Tool", "application-theme.json");

    public static ApplicationTheme Load() => LoadFrom(FilePath);
    internal static ApplicationTheme LoadFrom(string path)
    {
        try
        {
            // A missing file gives Classic. A corrupt or unreadable file, or any Style other than
            // Classic, gives Legacy.
            if (!File.Exists(path)) return ApplicationTheme.Classic;
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            return preference?.Style == ApplicationTheme.Classic.ToString() ? ApplicationTheme.Classic : ApplicationTheme.Legacy;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return ApplicationTheme.Legacy; }
    }

    internal static AppearancePreset LoadPreset() => LoadPresetFrom(FilePath);
    internal static AppearancePreset LoadPresetFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return AppearancePreset.MultiToolBrand;
            var preference = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            // A preset is honored only under the Classic style. Enum.IsDefined rejects numeric
            // strings such as "42" that TryParse accepts.
            return preference?.Style == ApplicationTheme.Classic.ToString()
                && Enum.TryParse(preference.Preset, out AppearancePreset preset) && Enum.IsDefined(preset)
                ? preset : AppearancePreset.Original;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException) { return AppearancePreset.Original; }
    }

    public static void Save(ApplicationTheme theme, AppearancePreset preset = AppearancePreset.Original) => SaveTo(theme, FilePath, preset);
    internal static void SaveTo(ApplicationTheme theme, string path, AppearancePreset preset = AppearancePreset.Original)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The text goes to a .tmp file first and is then moved over the target, so the target is
        // replaced only after the full text is written.
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new Preference(theme.ToString(), preset.ToString())));
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Both values are stored as enum names, and a file without Preset deserializes with Preset set
    /// to null.
    /// </summary>
    private sealed record Preference(string Style, string? Preset = null);
}
