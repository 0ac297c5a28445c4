using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;
using PoE2Tool.Shared;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.Setup;

/// <summary>
/// Installs the release that the installation description beside setup names; the setup window
/// runs it, and tests run it with their own description and data folders.
/// </summary>
internal sealed class SetupInstallation(string descriptionPath, string userDataDirectory, string lootFilterDirectory)
{
    internal const string DescriptionName = "installation.json";
    internal const string ManifestName = ".poe2mt-installed-files.json";
    internal const string ApplicationName = "MultiTool.exe";
    internal const string UninstallerName = "PoE2MultiTool.Uninstall.exe";
    internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PoE2MultiTool";

    internal static SetupInstallation ForCurrentUser() => new(Path.Combine(AppContext.BaseDirectory, DescriptionName),
        InstallationTutorial.UserDataDirectory, InstalledLootFilter.DirectoryPath);

    /// <summary>
    /// Installs into options.Directory and reports downloaded bytes against the archive size. False
    /// when the folder needs administrator rights and an elevated setup was started instead.
    /// </summary>
    internal async Task<bool> RunAsync(SetupOptions options, DownloadControl control, Action<long, long>? progress = null)
    {
        var directory = options.Directory;
        try { InstallationAccess.VerifyWritable(directory); }
        // An elevated setup that still cannot write gives up instead of prompting again.
        catch (UnauthorizedAccessException) when (options.InitiatingUserSid is null)
        {
            if (InstallationAccess.RelaunchElevated(options.Arguments)) return false;
            throw new UnauthorizedAccessException("Administrator permission was refused, so nothing was installed in " + directory +
                ". Choose a folder your own account can write to, for example " + SetupOptions.DefaultDirectory + ".");
        }

        var description = JsonSerializer.Deserialize<Description>(await File.ReadAllTextAsync(descriptionPath, control.Token))
            ?? throw new InvalidDataException("The installation description is empty.");
        var archivePath = Path.GetTempFileName();
        try
        {
            using (var http = new HttpClient())
            await using (var source = await http.GetStreamAsync(description.Archive.Url, control.Token))
            await using (var target = File.Create(archivePath))
                await control.CopyAsync(source, target, bytes => progress?.Invoke(bytes, description.Archive.Size));
            await using (var archive = File.OpenRead(archivePath))
                if (archive.Length != description.Archive.Size || !SameHash(await SHA256.HashDataAsync(archive, control.Token), description.Archive.Sha256))
                    throw new InvalidDataException("The downloaded archive does not match the installation description. Nothing was installed.");
            // Extraction runs off the window's thread so the window stays responsive.
            await Task.Run(() => Install(archivePath, description.Files, directory));
        }
        finally { File.Delete(archivePath); }
        return true;
    }

    private void Install(string archivePath, ArchiveEntrySpec[] files, string directory)
    {
        var application = Path.Combine(directory, ApplicationName);
        var fresh = !File.Exists(application);
        using var archive = ZipFile.OpenRead(archivePath);
        var entries = files.Select(file => (file, entry: archive.GetEntry(file.Path)
            ?? throw new InvalidDataException("The archive lacks " + file.Path + ". Nothing was installed."))).ToArray();
        // Every file is checked before the first is written, so a mismatch installs nothing.
        foreach (var (file, entry) in entries)
        {
            using var stream = entry.Open();
            if (entry.Length != file.Size || !SameHash(SHA256.HashData(stream), file.Sha256))
                throw new InvalidDataException(file.Path + " does not match the installation description. Nothing was installed.");
        }

        foreach (var (file, entry) in entries)
        {
            var target = Path.Combine(directory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (file.Path == UninstallerName && File.Exists(target))
            {
                // An installed uninstaller stays unless the archive's is newer.
                entry.ExtractToFile(target + ".new", true);
                if (UninstallerVersion.IsNewer(target + ".new", target)) File.Move(target + ".new", target, true);
                else File.Delete(target + ".new");
            }
            else entry.ExtractToFile(target, true);
        }

        var manifest = Path.Combine(directory, ManifestName);
        File.WriteAllText(manifest + ".tmp", JsonSerializer.Serialize(new { Files = files.Select(file => file.Path) }));
        File.Move(manifest + ".tmp", manifest, true);

        if (fresh)
        {
            InstallationAppearanceDefaults.SaveTo(userDataDirectory);
            InstallationTutorial.Request(userDataDirectory);
        }
        else InstallationTutorial.RequestWhatsNew(userDataDirectory, UninstallerVersion.Read(application).ToString());

        InstalledLootFilter.EnsureExists(lootFilterDirectory);
        if (OperatingSystem.IsWindows())
        {
            CraftLinkProtocol.TryRegister(application);
            // The Apps-list entry that the uninstaller removes again.
            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey);
            key.SetValue("DisplayName", "PoE2 MultiTool");
            key.SetValue("InstallLocation", directory);
            key.SetValue("UninstallString", "\"" + Path.Combine(directory, UninstallerName) + "\"");
        }
    }

    // Release tools write SHA-256 in either hex case.
    private static bool SameHash(byte[] hash, string expected) => Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);

    private sealed record Description(InstallationArchiveInfo Archive, ArchiveEntrySpec[] Files);
}
