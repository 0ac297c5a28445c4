using PoE2Tool.Setup;

namespace PoE2Tool.Tests;

public sealed class SetupOptionsTests
{
    [Fact]
    public void ParseReadsTheFolderAndSidAndKeepsThemForARelaunch()
    {
        // With no arguments, the folder is the per-user Programs folder under local application
        // data.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MultiTool"),
            SetupOptions.Parse([]).Directory);
        var options = SetupOptions.Parse(["--initiating-user-sid", "S-1-5-21-1", "--directory", "install"]);
        // Arguments come back normalised for a relaunch: the directory as a full path and first,
        // whatever the input order.
        Assert.Equal(["--directory", Path.GetFullPath("install"), "--initiating-user-sid", "S-1-5-21-1"], options.Arguments);
    }

    /// <summary>
    /// An option whose value is missing or is itself an option is rejected like an unknown option.
    /// </summary>
    [Theory]
    [InlineData("--folder", "install")]
    [InlineData("--directory")]
    [InlineData("--directory", "--initiating-user-sid")]
    public void ParseRejectsUnknownOptionsAndMissingValues(params string[] args) =>
        Assert.Throws<ArgumentException>(() => SetupOptions.Parse(args));
}
