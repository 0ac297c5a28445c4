using PoE2Tool.Shared;

namespace PoE2Tool.Tests;

public class InstallationTutorialTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, which is not created up front, so Dispose deletes it
    /// only if a test created it.
    /// </summary>
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "poe2tool-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_directory)) Directory.Delete(_directory, true);
    }

    [Fact]
    public void MarkShown_MovesMarkerAndLaterRequestsCreateNothing()
    {
        InstallationTutorial.Request(_directory);
        Assert.True(InstallationTutorial.IsPending(_directory));

        InstallationTutorial.MarkShown(_directory);
        // Only the shown marker is left, so the pending request was moved rather than copied.
        Assert.Equal(["installation-tutorial.shown"], Directory.GetFiles(_directory).Select(Path.GetFileName));

        // A reinstall requests the tutorial again; the "shown" marker keeps it from coming back.
        InstallationTutorial.Request(_directory);
        Assert.Equal(["installation-tutorial.shown"], Directory.GetFiles(_directory).Select(Path.GetFileName));
        Assert.False(InstallationTutorial.IsPending(_directory));
    }

    [Fact]
    public void RequestWhatsNew_SchedulesOnlyTheFeaturedVersion()
    {
        InstallationTutorial.RequestWhatsNew(_directory, "1.2.0.5");
        // A version other than the featured one writes nothing, not even the folder.
        Assert.False(Directory.Exists(_directory));

        InstallationTutorial.RequestWhatsNew(_directory, InstallationTutorial.FeaturedUpdateVersion);
        Assert.True(InstallationTutorial.IsWhatsNewPending(_directory));
        // A what's-new request is tracked apart from the tutorial request.
        Assert.False(InstallationTutorial.IsPending(_directory));
    }

    [Fact]
    public void EnsureExists_NeverReplacesAnExistingFilter()
    {
        Assert.True(InstalledLootFilter.EnsureExists(_directory));
        string filter = Path.Combine(_directory, InstalledLootFilter.FileName);
        Assert.Equal(InstalledLootFilter.Starter, File.ReadAllText(filter));

        File.WriteAllText(filter, "Hide\n");
        // False means the file was already there. The single-file check also rules out a backup or
        // copy beside it.
        Assert.False(InstalledLootFilter.EnsureExists(_directory));
        Assert.Equal("Hide\n", File.ReadAllText(filter));
        Assert.Single(Directory.GetFiles(_directory));
    }
}
