/*
 * Persists the chosen theme and preset as a small JSON object with Style and Preset fields under
 * local application data. Both loaders read the same file. A missing file yields Classic or
 * MultiToolBrand, while an IO, access or JSON failure yields Legacy or Original. Saving writes a
 * temporary file and then moves it over the target.
 */
using System.IO;
using System.Text.Json;

namespace PoE2Tool.UI.Theming;

/// <summary>Minimal, corruption-tolerant persistence for the integrated application style choice.</summary>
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
            if (!File.Exists(path)) return ApplicationTheme.Classic;
            var stored = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            // Any stored style other than "Classic", including a missing style or a file
            // containing JSON null, maps to Legacy.
            return stored?.Style == ApplicationTheme.Classic.ToString()
                ? ApplicationTheme.Classic : ApplicationTheme.Legacy;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return ApplicationTheme.Legacy; }
    }

    internal static AppearancePreset LoadPreset() => LoadPresetFrom(FilePath);

    internal static AppearancePreset LoadPresetFrom(string path)
    {
        try
        {
            if (!File.Exists(path)) return AppearancePreset.MultiToolBrand;
            var stored = JsonSerializer.Deserialize<Preference>(File.ReadAllText(path));
            // A preset is honoured only alongside the Classic style; for example, Style "Legacy"
            // with any preset gives Original. IsDefined rejects numeric strings such as "42" that
            // TryParse accepts.
            return stored?.Style == ApplicationTheme.Classic.ToString() &&
                   Enum.TryParse<AppearancePreset>(stored.Preset, out var preset) &&
                   Enum.IsDefined(preset) ? preset : AppearancePreset.Original;
        }
        catch (Exception ex)
            when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return AppearancePreset.Original; }
    }

    public static void Save(ApplicationTheme theme, AppearancePreset preset = AppearancePreset.Original)
        => SaveTo(theme, FilePath, preset);

    internal static void SaveTo(ApplicationTheme theme, string path,
                                AppearancePreset preset = AppearancePreset.Original)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it with overwrite means an interrupted write
        // leaves the temporary file, not a truncated preference file. Exceptions from SaveTo are
        // not caught here.
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(new Preference(theme.ToString(), preset.ToString())));
        File.Move(temp, path, true);
    }

    private sealed record Preference(string Style, string? Preset = null);
}
