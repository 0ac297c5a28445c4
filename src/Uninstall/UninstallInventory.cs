/*
 * Builds the list of installation-relative paths the uninstaller may remove, and checks each path
 * so it stays inside the install folder and passes through no links. Read merges the
 * installed-file manifest, a caller-supplied catalog, fixed names for the app's own executables
 * and the assets named in their .deps.json files, then passes every entry through Resolve.
 * ReadComplete first confirms the folder is a dedicated installation, then lists the whole tree
 * instead. Prune removes directories left empty after deletion, deepest first. Root should
 * normalize the folder before the other helpers run, because Prune compares paths against it as
 * plain strings.
 */
using System.Text.Json;

namespace PoE2Tool.Uninstall;

internal static class UninstallInventory
{
    /// <summary>
    /// Manifest file name inside the install root; Read and ReadComplete never return it as a
    /// removal target.
    /// </summary>
    internal const string StateName = ".poe2mt-installed-files.json";
    internal const string ExecutableName = "PoE2MultiTool.Uninstall.exe";

    /// <summary>
    /// Turns the folder into a full path without a trailing separator, so "C:\Apps\MT\" becomes
    /// "C:\Apps\MT". It refuses a missing folder or one that is itself a reparse point, so later
    /// prefix checks compare against the real location.
    /// </summary>
    internal static string Root(string directory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        if (!Directory.Exists(root))
        {
            throw new DirectoryNotFoundException(root);
        }

        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException("The installation folder is a link. Choose its actual location before uninstalling.");
        }

        return root;
    }

    /// <summary>
    /// Turns a manifest-style relative path into a full path under root. It rejects paths that are
    /// empty or rooted, contain a colon, or have segments that are empty, "." or "..", or that end
    /// in a space or dot, which Windows path handling would trim away.
    /// </summary>
    internal static string Resolve(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative))
        {
            throw new InvalidDataException("Empty uninstall path.");
        }

        // Both separator kinds are accepted, so "a\b/c" gives a, b, c. Empty segments catch
        // doubled or trailing slashes such as "a//b" or "dir/".
        var parts = relative.Replace('\\', '/').Split('/');
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) || relative.Contains(':') ||
            parts.Any(part => part is "" or "." or ".." || part.EndsWith(' ') || part.EndsWith('.')))
        {
            throw new InvalidDataException("Invalid uninstall path: " + relative);
        }

        // The appended separator stops "C:\App" from matching "C:\AppX\file". This full-path check
        // is a second guard after the segment rules.
        var rootPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var target = Path.GetFullPath(Path.Combine(root, Path.Combine(parts)));
        if (!target.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Uninstall path escapes the installation folder: " + relative);
        }

        return target;
    }

    /// <summary>
    /// Walks each component from root down to target and throws if any existing component is a
    /// reparse point such as a symlink or junction. target must lie under root so that
    /// GetRelativePath yields a downward path.
    /// </summary>
    internal static void CheckNoLinks(string root, string target)
    {
        var relative = Path.GetRelativePath(root, target);
        var current = root;
        foreach (var part in relative.Split(Path.DirectorySeparatorChar))
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Linked path was preserved: " + current);
                }
            }
            catch (FileNotFoundException)
            {
                // Once a component doesn't exist, nothing below it can exist either, so the walk
                // stops without error.
                break;
            }
            catch (DirectoryNotFoundException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Returns forward-slash relative paths, deduplicated without regard to case. Files are
    /// collected even when they don't exist on disk.
    /// </summary>
    internal static IReadOnlyList<string> Read(string root, IEnumerable<string> catalog, Action<string> log)
    {
        root = Root(root);
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var state = Path.Combine(root, StateName);
        // The manifest's own path is link-checked before it is read, so a linked manifest is never
        // followed.
        CheckNoLinks(root, state);
        if (File.Exists(state))
        {
            try
            {
                // Property names match without regard to case, so "files" and "Files" both fill
                // the list, while a null manifest or missing list adds nothing. Only JSON errors
                // fall back to the catalog; I/O errors propagate.
                var manifest = JsonSerializer.Deserialize<State>(File.ReadAllText(state), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                foreach (var item in manifest?.Files ?? [])
                {
                    files.Add(item);
                }
            }
            catch (JsonException ex)
            {
                log("Invalid installed-file manifest; using the bundled catalog: " + ex.Message);
            }
        }
        else
        {
            log("Installed-file manifest is missing; using the bundled catalog and app dependencies.");
        }

        // This check runs before the catalog and built-in names are added, because those always
        // make the set non-empty. A folder with no manifest entries and no MultiTool.exe or
        // MultiTool.dll is refused before anything is touched.
        if (files.Count == 0 && !File.Exists(Path.Combine(root, "MultiTool.exe")) && !File.Exists(Path.Combine(root, "MultiTool.dll")))
        {
            throw new InvalidDataException("No MultiTool installation was found in the selected folder. Nothing was removed.");
        }

        foreach (var line in catalog.Where(line => !string.IsNullOrWhiteSpace(line)))
        {
            files.Add(line.Trim());
        }

        // Each of the five names gets all seven suffixes, so "MultiTool" yields MultiTool.exe,
        // MultiTool.deps.json, MultiTool.exe.config and so on, 35 names in all.
        foreach (var name in new[] { "MultiTool", "MultiTool_Patcher", "PoE2Tool.Tools", "PoE2Tool.WheelHelper", Path.GetFileNameWithoutExtension(ExecutableName) })
        {
            foreach (var suffix in new[] { ".exe", ".dll", ".deps.json", ".runtimeconfig.json", ".pdb", ".xml", ".exe.config" })
            {
                files.Add(name + suffix);
            }

            var deps = Path.Combine(root, name + ".deps.json");
            CheckNoLinks(root, deps);
            if (File.Exists(deps))
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(deps));
                    // A deps file without "targets" adds nothing more; continue moves on to the
                    // next name.
                    if (!document.RootElement.TryGetProperty("targets", out var targets)) continue;
                    // Walks targets, then libraries, then asset groups, then asset entries. Only
                    // the runtime, native, resources and runtimeTargets groups are read as file
                    // lists.
                    foreach (var target in targets.EnumerateObject())
                    foreach (var library in target.Value.EnumerateObject())
                    foreach (var group in library.Value.EnumerateObject().Where(group => group.Name is "runtime" or "native" or "resources" or "runtimeTargets"))
                    foreach (var entry in group.Value.EnumerateObject())
                    {
                        var item = entry.Name.Replace('\\', '/');
                        // NuGet placeholder entries ending in "/_._" name no shipped file.
                        if (item.EndsWith("/_._", StringComparison.Ordinal)) continue;
                        // Both the full asset path, such as "runtimes/win-x64/native/x.dll", and
                        // its bare leaf "x.dll" are added, so either placement is covered. Each
                        // DLL also adds an .xml file with the same base name.
                        var leaf = item.Split('/').Last();
                        files.Add(item);
                        files.Add(leaf);
                        if (leaf.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                        {
                            files.Add(Path.ChangeExtension(leaf, ".xml"));
                        }

                        // A locale such as "de" with the leaf "App.resources.dll" adds
                        // "de/App.resources.dll". A missing or empty locale adds nothing.
                        if (entry.Value.TryGetProperty("locale", out var locale))
                        {
                            var localeValue = locale.GetString();
                            if (localeValue is { Length: > 0 })
                            {
                                files.Add(localeValue + "/" + leaf);
                            }
                        }
                    }
                }
                catch (JsonException ex)
                {
                    log("Could not read dependency metadata: " + ex.Message);
                }
            }
        }

        files.Add("update-complete.json");
        files.Add(ExecutableName);
        // Every entry goes through Resolve, so a single bad manifest or catalog line throws and
        // aborts the whole inventory. Distinct runs again because "a\b" and "a/b" were separate
        // set entries but become equal once normalized.
        var result = files.Select(file => Path.GetRelativePath(root, Resolve(root, file)).Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(file => !file.Equals(StateName, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        log("Uninstall inventory: " + result.Length + " known application paths.");
        return result;
    }

    /// <summary>
    /// Throws unless root is safe to empty entirely. It must not be a drive root, contain a system
    /// or profile folder, or overlap the app's LocalAppData storage, and it must look like an
    /// installation.
    /// </summary>
    internal static void ValidateCompleteRemovalRoot(string root)
    {
        root = Root(root);
        var protectedFolders = new[]
        {
            Environment.SpecialFolder.Windows, Environment.SpecialFolder.System, Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.CommonApplicationData,
            Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData
        }.Select(Environment.GetFolderPath).Where(folder => !string.IsNullOrWhiteSpace(folder));
        // IsWithinFolder(root, folder) is true when a protected folder equals root or lies inside
        // it. So root "C:\Users" is refused because the profile folder lies under it, while a
        // subfolder of LocalAppData passes this test.
        if (SamePath(root, Path.GetPathRoot(root)!) || protectedFolders.Any(folder => IsWithinFolder(root, folder)))
        {
            throw new IOException("This folder is a Windows or user-data container, not a dedicated MultiTool installation folder.");
        }

        var localStorage = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PoE2Tool");
        // The check runs in both directions, so neither an ancestor of the settings folder nor a
        // folder inside it can be emptied.
        if (IsWithinFolder(root, localStorage) || IsWithinFolder(localStorage, root)) throw new IOException("The MultiTool LocalAppData configuration folder must be preserved.");

        // Without MultiTool.exe or MultiTool.dll, the folder is accepted only as a recovery
        // folder. Both the manifest and the uninstaller must be present, and the manifest's
        // "version" must be the string "uninstall-recovery".
        if (!File.Exists(Path.Combine(root, "MultiTool.exe")) && !File.Exists(Path.Combine(root, "MultiTool.dll")))
        {
            var state = Path.Combine(root, StateName);
            CheckNoLinks(root, state);
            CheckNoLinks(root, Path.Combine(root, ExecutableName));
            var recovery = false;
            if (File.Exists(state) && File.Exists(Path.Combine(root, ExecutableName)))
            {
                try
                {
                    using var document = JsonDocument.Parse(File.ReadAllText(state));
                    recovery = document.RootElement.TryGetProperty("version", out var version) && version.GetString() == "uninstall-recovery";
                }
                catch (JsonException)
                {
                    recovery = false;
                }
            }
            if (!recovery)
            {
                throw new IOException("A dedicated MultiTool installation was not found. Nothing was removed.");
            }
        }
    }

    /// <summary>
    /// Read's result is discarded; it is called for its checks, which throw when no installation is
    /// found or when a manifest or catalog entry is invalid. Folders are listed along with files,
    /// each folder before its contents.
    /// </summary>
    internal static IReadOnlyList<string> ReadComplete(string root, IEnumerable<string> catalog, Action<string> log)
    {
        ValidateCompleteRemovalRoot(root);
        Read(root, catalog, log);
        var paths = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.TryPop(out var directory))
        {
            CheckNoLinks(root, directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                var relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                // Resolve only validates here. A name on disk that it rejects, such as one ending
                // in a dot, aborts the entire listing.
                Resolve(root, relative);
                if (relative.Equals(StateName, StringComparison.OrdinalIgnoreCase)) continue;
                paths.Add(relative);
                var attributes = File.GetAttributes(path);
                // Linked directories are listed but not entered, so the walk never leaves the tree
                // through a junction.
                if ((attributes & FileAttributes.Directory) != 0 && (attributes & FileAttributes.ReparsePoint) == 0) pending.Push(path);
            }
        }

        log("Complete installation inventory: " + paths.Count + " paths; LocalAppData is excluded.");
        return paths;
    }

    /// <summary>
    /// targets are full paths. For root\a\b\f.txt the loop collects root\a\b and root\a, stopping
    /// before root itself; a target that is a directory is included. root must be in the form Root
    /// returns, because the comparisons are plain string checks.
    /// </summary>
    internal static void Prune(string root, IEnumerable<string> targets, Action<string> log)
    {
        var directories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var target in targets)
        {
            var directory = Directory.Exists(target) ? target : Path.GetDirectoryName(target);
            while (directory is not null && !directory.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                   directory.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                directories.Add(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }

        // A child path is always longer than its parent, so each child is deleted first and a
        // parent it leaves empty can then be removed as well.
        foreach (var directory in directories.OrderByDescending(path => path.Length))
        {
            try
            {
                CheckNoLinks(root, directory);
                // Only directories that are already empty are deleted. A folder still holding
                // anything, or sitting under a link, is kept and its failure only logged.
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                {
                    Directory.Delete(directory);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                log("Directory preserved: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Compares full paths with trailing separators trimmed, ignoring case, so "C:\a\" and "c:\A"
    /// are equal.
    /// </summary>
    internal static bool SamePath(string left, string right) =>
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when child is parent or lies below it. The separator suffix keeps "C:\App" from
    /// matching "C:\AppData".
    /// </summary>
    internal static bool IsWithinFolder(string parent, string child)
    {
        if (SamePath(parent, child)) return true;
        var childPath = Path.GetFullPath(child);
        var parentPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(parent)) + Path.DirectorySeparatorChar;
        return childPath.StartsWith(parentPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of the manifest JSON. Only the file list is bound here; any other properties are
    /// ignored.
    /// </summary>
    private sealed class State
    {
        public List<string>? Files { get; set; }
    }
}
