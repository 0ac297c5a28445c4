extern alias uninstall;

using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PoE2Tool.Setup;
using PoE2Tool.Shared;
using uninstall::PoE2Tool.Uninstall;

namespace PoE2Tool.Tests;

public sealed class SetupInstallationTests : IDisposable
{
    /// <summary>
    /// Install folder, user data, filters and the description all live under this root, so Dispose
    /// removes everything.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("poe2mt-setup-").FullName;
    private string Folder => Path.Combine(_root, "install");
    private string UserData => Path.Combine(_root, "data");

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task InstallsTheServedArchiveWithManifestMarkersAndAppearanceDefaults()
    {
        var installation = Release(new() { ["MultiTool.exe"] = "tool"u8.ToArray(), ["docs/readme.txt"] = "read me"u8.ToArray() });

        Assert.True(await installation.RunAsync(new SetupOptions(Folder), new DownloadControl()));

        Assert.Equal("read me", File.ReadAllText(Path.Combine(Folder, "docs", "readme.txt")));
        // The inventory lists installed paths relative to the folder, with forward slashes.
        Assert.Contains("docs/readme.txt", UninstallInventory.Read(Folder, [], _ => { }));
        Assert.True(InstallationTutorial.IsPending(UserData));
        Assert.Contains("MultiToolBrand", File.ReadAllText(Path.Combine(UserData, "application-theme.json")));
        // The starter filter goes to the filters folder given to the constructor, not to the
        // install folder.
        Assert.True(File.Exists(Path.Combine(_root, "filters", InstalledLootFilter.FileName)));
    }

    [Theory]
    [InlineData("archive")]
    [InlineData("docs/readme.txt")]
    public async Task AWrongSha256IsRefusedWithNothingInstalled(string wrong)
    {
        var installation = Release(new() { ["MultiTool.exe"] = "tool"u8.ToArray(), ["docs/readme.txt"] = "read me"u8.ToArray() }, wrong);

        await Assert.ThrowsAsync<InvalidDataException>(() => installation.RunAsync(new SetupOptions(Folder), new DownloadControl()));

        // The folder must exist but stay empty, even when only one entry's hash is wrong.
        Assert.Empty(Directory.EnumerateFileSystemEntries(Folder));
    }

    [Fact]
    public async Task CancelDuringAPausedDownloadInstallsNothing()
    {
        var installation = Release(new() { ["MultiTool.exe"] = "tool"u8.ToArray() });
        using var control = new DownloadControl();
        // Continuations run asynchronously so that the awaiting test does not resume inside the
        // progress callback.
        var paused = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The first progress report pauses the download.
        var run = installation.RunAsync(new SetupOptions(Folder), control, (_, _) => { control.Pause(); paused.TrySetResult(); });
        await paused.Task;
        // This gives a download that ignored the pause time to finish, which the next assert would
        // catch.
        await Task.Delay(200);
        Assert.False(run.IsCompleted);
        control.Cancel();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);
        Assert.Empty(Directory.EnumerateFileSystemEntries(Folder));
    }

    [Fact]
    public async Task TheInstalledUninstallerIsKeptWhenTheArchivesIsNotNewer()
    {
        // Two real assemblies whose file versions differ: xunit's (2.9.3.0) is newer than this test's.
        var installed = File.ReadAllBytes(typeof(FactAttribute).Assembly.Location);
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Path.Combine(Folder, SetupInstallation.UninstallerName), installed);
        // The archive carries this test assembly, whose file version is older than the installed
        // one.
        var installation = Release(new() { [SetupInstallation.UninstallerName] = File.ReadAllBytes(typeof(SetupInstallationTests).Assembly.Location) });

        Assert.True(await installation.RunAsync(new SetupOptions(Folder), new DownloadControl()));

        Assert.Equal(installed, File.ReadAllBytes(Path.Combine(Folder, SetupInstallation.UninstallerName)));
    }

    /// <summary>
    /// Zips the files, serves the zip once from 127.0.0.1 and writes the description naming it;
    /// <paramref name="wrong"/> ("archive" or a file path) gets a SHA-256 that does not match.
    /// </summary>
    private SetupInstallation Release(Dictionary<string, byte[]> files, string? wrong = null)
    {
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var (path, bytes) in files)
                using (var entry = archive.CreateEntry(path).Open()) entry.Write(bytes);
        var body = zip.ToArray();
        // Port 0 lets the system pick a free port, which is read back for the URL.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            // The listener stops after one client, so the archive can be fetched only once.
            listener.Stop();
            var stream = client.GetStream();
            // A GET has no body, so the request ends at its first empty line.
            using var reader = new StreamReader(stream);
            while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
            // Content-Length and Connection: close tell the client where the body ends.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(body);
        });
        // The wrong hash keeps the 64-hex-digit length, so only its value can fail the check.
        string Hash(string name, byte[] bytes) => name == wrong ? new string('0', 64) : Convert.ToHexString(SHA256.HashData(bytes));
        var description = Path.Combine(_root, SetupInstallation.DescriptionName);
        File.WriteAllText(description, JsonSerializer.Serialize(new
        {
            Archive = new InstallationArchiveInfo { Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/MultiTool.zip", Size = body.Length, Sha256 = Hash("archive", body) },
            Files = files.Select(file => new ArchiveEntrySpec(file.Key, file.Value.Length, Hash(file.Key, file.Value)))
        }));
        // The description sits in the root, beside but outside the install folder.
        return new SetupInstallation(description, UserData, Path.Combine(_root, "filters"));
    }
}
