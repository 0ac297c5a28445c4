using System.Text.Json;

namespace PoE2Tool.Uninstall;

/// <summary>
/// Removes an installation without any window, so the uninstaller's start and the tests take the
/// same path.
/// </summary>
internal static class Uninstaller
{
    /// <summary>
    /// Reads the bundled catalog: one relative path a line, for the files beside MultiTool.exe that
    /// the fixed names do not cover.
    /// </summary>
    internal static string[] Catalog()
    {
        using var reader = new StreamReader(typeof(Uninstaller).Assembly.GetManifestResourceStream("catalog")!);
        return reader.ReadToEnd().Split('\n');
    }

    /// <summary>
    /// Deletes the inventory of root (as <see cref="UninstallInventory.Root"/> returns it), or every
    /// entry when complete is set, and returns the relative paths that could not be deleted. While
    /// anything is kept, the recovery manifest stays so the uninstaller can run again.
    /// </summary>
    internal static IReadOnlyList<string> Run(string root, bool complete, IEnumerable<string> catalog, Action<string> log)
    {
        var files = complete ? UninstallInventory.ReadComplete(root, catalog, log) : UninstallInventory.Read(root, catalog, log);
        var state = Path.Combine(root, UninstallInventory.StateName);
        // Written before anything is deleted, so an interrupted run still finds its list.
        File.WriteAllText(state + ".tmp", JsonSerializer.Serialize(new { version = "uninstall-recovery", Files = files }));
        File.Move(state + ".tmp", state, true);
        var targets = files.Select(file => UninstallInventory.Resolve(root, file)).ToArray();
        var kept = new List<string>();
        foreach (var (file, target) in files.Zip(targets))
        {
            try
            {
                UninstallInventory.CheckNoLinks(root, target);
                // Folders are left to Prune, which deletes them once they are empty.
                if (!File.Exists(target)) continue;
                File.Delete(target);
                log("Removed " + file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                kept.Add(file);
                log("Kept " + file + ": " + ex.Message);
            }
        }

        UninstallInventory.Prune(root, targets, log);
        if (kept.Count == 0) File.Delete(state);
        WindowsIntegration.Remove(root, log);
        return kept;
    }
}
