extern alias uninstall;

using System.Text.Json;
using uninstall::PoE2Tool.Uninstall;

namespace PoE2Tool.Tests;

public sealed class UninstallTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("poe2mt-").FullName;
    private readonly List<string> log = [];

    private string Root => Path.Combine(folder, "app");

    public void Dispose() => Directory.Delete(folder, true);

    private string Write(string relative, string text = "x")
    {
        var path = Path.Combine(folder, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Relative paths with forward slashes, sorted, keep the asserts independent of the separator
    /// and enumeration order.
    /// </summary>
    private string[] Remaining() => Directory.EnumerateFileSystemEntries(Root, "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(Root, path).Replace('\\', '/')).Order().ToArray();

    [Fact]
    public void UninstallRemovesTheInventoryAndKeepsUserFiles()
    {
        // The inventory lists only the schema. The other files are found through the catalog, the
        // runtime targets in deps.json and the extra path.
        Write("app/" + UninstallInventory.StateName, """{"version":"1.2.0.6","Files":["Data/schema.json"]}""");
        Write("app/Data/schema.json");
        Write("app/Data/notes.txt");
        Write("app/MultiTool.exe");
        Write("app/Resources/Extra/art.png");
        Write("app/MultiTool.deps.json", """{"targets":{"net10.0":{"Engine/1.0":{"runtimeTargets":{"runtimes/win-x64/native/engine.dll":{}}}}}}""");
        Write("app/runtimes/win-x64/native/engine.dll");

        // False asks for a normal uninstall. The third argument is the list of known paths, and
        // the result lists what was kept.
        var kept = Uninstaller.Run(Root, false, Uninstaller.Catalog().Append("Resources/Extra/art.png"), log.Add);

        Assert.Empty(kept);
        // Data stays only because a user file remains in it. The state file is gone too.
        Assert.Equal(["Data", "Data/notes.txt"], Remaining());
    }

    [Fact]
    public void CompleteRemovalEmptiesTheFolder()
    {
        Write("app/MultiTool.exe");
        Write("app/notes.txt");
        Write("app/logs/2025/run.log");

        // Complete removal also deletes user files and nested folders, but Root itself stays.
        Assert.Empty(Uninstaller.Run(Root, true, [], log.Add));
        Assert.Empty(Remaining());
    }

    [Fact]
    public void FolderWithoutInstallationIsRefused()
    {
        var notes = Write("app/notes.txt");

        // Without an installation, both modes refuse before deleting anything.
        Assert.Throws<InvalidDataException>(() => Uninstaller.Run(Root, false, [], log.Add));
        Assert.Throws<IOException>(() => Uninstaller.Run(Root, true, [], log.Add));
        Assert.True(File.Exists(notes));
    }

    [Fact]
    public void ManifestPathOutsideTheFolderAbortsTheUninstall()
    {
        var outside = Write("outside.txt");
        var executable = Write("app/MultiTool.exe");
        // An absolute path and a relative path climbing out are both refused.
        foreach (var path in new[] { outside, "../outside.txt" })
        {
            Write("app/" + UninstallInventory.StateName, JsonSerializer.Serialize(new { Files = new[] { path } }));
            Assert.Throws<InvalidDataException>(() => Uninstaller.Run(Root, false, [], log.Add));
        }

        // The abort happens before any deletion, so even the executable remains.
        Assert.True(File.Exists(outside) && File.Exists(executable));
    }

    [Fact]
    public void LinkedFolderIsKeptWithItsTarget()
    {
        var art = Write("shared/art.png");
        Write("app/MultiTool.exe");
        // Resources is a link pointing outside the folder.
        Directory.CreateSymbolicLink(Path.Combine(Root, "Resources"), Path.GetDirectoryName(art)!);

        var kept = Uninstaller.Run(Root, false, ["Resources/art.png"], log.Add);

        // A file reached through the link is reported as kept instead of deleted.
        Assert.Equal(["Resources/art.png"], kept);
        // The recovery manifest stays while anything is kept, so a second run still finds the list.
        Assert.True(File.Exists(art) && File.Exists(Path.Combine(Root, UninstallInventory.StateName)));
    }

    [Fact]
    public void FolderHoldingAUserDataFolderIsRefused()
    {
        var executable = Write("app/MultiTool.exe");
        var previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // On Linux the application data folder follows XDG_CONFIG_HOME.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(Root, "config")).FullName);
        try
        {
            // Complete removal is refused while the folder holds the user data folder.
            Assert.Throws<IOException>(() => Uninstaller.Run(Root, true, [], log.Add));
        }
        finally
        {
            // Restored in finally so that later tests see the original value.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previous);
        }

        Assert.True(File.Exists(executable));
    }

    [Fact]
    public void WindowsEntriesMatchOnlyThisFolder()
    {
        var tool = Path.Combine(Root, "MultiTool.exe");
        // A command line with a leading space, quotes and a %1 argument still matches.
        Assert.True(WindowsIntegration.BelongsTo($" \"{tool}\" \"%1\"", Root));
        Assert.True(WindowsIntegration.BelongsTo(Path.Combine(Root, UninstallInventory.ExecutableName), Root));
        // Prefix matches do not count, such as a .bak name or a sibling folder whose name starts
        // with Root's, and unknown executables do not count either.
        Assert.False(WindowsIntegration.BelongsTo(tool + ".bak", Root));
        Assert.False(WindowsIntegration.BelongsTo(Path.Combine(Root + "2", "MultiTool.exe"), Root));
        Assert.False(WindowsIntegration.BelongsTo(Path.Combine(Root, "Other.exe"), Root));

        Assert.True(WindowsIntegration.SameDirectory(Root + Path.DirectorySeparatorChar, Root));
        Assert.False(WindowsIntegration.SameDirectory(Path.Combine(Root, "sub"), Root));
        // A blank or invalid path gives false instead of throwing.
        Assert.False(WindowsIntegration.SameDirectory(" ", Root));
        Assert.False(WindowsIntegration.SameDirectory("bad\0path", Root));
    }
}
