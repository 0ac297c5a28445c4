namespace PoE2Tool.Uninstall;

internal static class WindowsIntegration
{
    /// <summary>
    /// Compares a normalized directory with a root that must already be trimmed and full. Malformed
    /// paths count as different instead of throwing.
    /// </summary>
    internal static bool SameDirectory(string directory, string root)
    {
        if (string.IsNullOrWhiteSpace(directory)) return false;
        try
        {
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).Equals(root, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// Matches a command that is exactly one of the two executables under root, quoted or not,
    /// optionally followed by arguments after a space.
    /// </summary>
    internal static bool BelongsTo(string command, string root)
    {
        command = command.Trim();
        foreach (var executable in new[] { "MultiTool.exe", "PoE2MultiTool.Uninstall.exe" })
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
