/*
 * Removes the current user's registry entries for the app, but only those that point into the
 * folder being uninstalled. Remove reads the protocol's open command and the Apps-list values,
 * tests them with BelongsTo or SameDirectory, and deletes whole key trees through Delete, which
 * logs access failures instead of throwing. SameDirectory compares against root exactly as passed,
 * so root must already be normalized.
 */
using Microsoft.Win32;
using PoE2Tool.Shared;

namespace PoE2Tool.Uninstall;

internal static class WindowsIntegration
{
    /// <summary>
    /// The current user's Apps-list entry that the setup writes, with UninstallString and
    /// InstallLocation values.
    /// </summary>
    internal const string AppsEntryPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PoE2MultiTool";

    /// <summary>
    /// Deletes the poe2mt protocol key and the Apps-list entry, each only when it points into root,
    /// so those of another installation stay.
    /// </summary>
    internal static void Remove(string root, Action<string> log)
    {
        // On other platforms nothing is touched.
        if (!OperatingSystem.IsWindows()) return;
        const string user = @"HKEY_CURRENT_USER\";
        // An empty value name reads the key's default value. A missing key or a non-string value
        // fails the pattern, and then nothing is deleted.
        if (Registry.GetValue(user + CraftLinkProtocol.RegistryPath + @"\shell\open\command", "", null) is string command && BelongsTo(command, root))
            Delete(CraftLinkProtocol.RegistryPath, log);
        // The Apps entry is deleted if either its uninstall command runs an executable in root or
        // its install location is root itself.
        if (Registry.GetValue(user + AppsEntryPath, "UninstallString", null) is string uninstall && BelongsTo(uninstall, root) ||
            Registry.GetValue(user + AppsEntryPath, "InstallLocation", null) is string location && SameDirectory(location, root))
            Delete(AppsEntryPath, log);
    }

    private static void Delete(string path, Action<string> log)
    {
        try
        {
            // Passing false means a key that is already gone is not treated as an error.
            Registry.CurrentUser.DeleteSubKeyTree(path, false);
            log(@"Removed HKCU\" + path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { log("Registry entry preserved: " + ex.Message); }
    }

    internal static bool SameDirectory(string directory, string root)
    {
        // A blank location or one GetFullPath can't parse counts as no match rather than an error.
        if (string.IsNullOrWhiteSpace(directory)) return false;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).Equals(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// True only when the command is MultiTool.exe or the uninstaller directly under root, quoted
    /// or not, alone or followed by a space and arguments. "C:\App\MultiTool.exe" "%1" matches root
    /// C:\App, but a path under C:\App2 does not.
    /// </summary>
    internal static bool BelongsTo(string command, string root)
    {
        command = command.Trim();
        foreach (var executable in new[] { "MultiTool.exe", UninstallInventory.ExecutableName })
        {
            var path = Path.Combine(root, executable);
            foreach (var prefix in new[] { path, "\"" + path + "\"" })
            {
                if (command.Equals(prefix, StringComparison.OrdinalIgnoreCase) || command.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase)) return true;
            }
        }

        return false;
    }
}
