/*
 * Drives setup from this window: the tutorial plays on load, and Install runs SetupInstallation
 * with the folder from the box and a DownloadControl. Pause and Cancel reach that running download
 * through the _download field. On success the installed application starts and the window closes.
 * After a cancel or an error, the buttons return to their idle state.
 */
using System.Windows;
using PoE2Tool.Shared;
using PoE2Tool.UI.Services;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.Setup;

/// <summary>
/// The setup window: the tutorial video, the install folder and the running installation.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Resolved beside the setup executable; both the autoplay and the guide use it.
    /// </summary>
    private static readonly Uri TutorialVideo = new(Path.Combine(AppContext.BaseDirectory, "tutorial.mp4"));
    private readonly SetupOptions _options;
    private DownloadControl? _download;

    internal MainWindow(SetupOptions options)
    {
        _options = options;
        InitializeComponent();
        FolderBox.Text = options.Directory;
        Loaded += (_, _) => Tutorial.Play(TutorialVideo);
    }

    private void Showcase_Click(object sender, RoutedEventArgs e) => HelpVideoPlaybackRecovery.OpenGuide(this, TutorialVideo);

    private async void Install_Click(object sender, RoutedEventArgs e)
    {
        // The field exposes this download to Pause_Click and Cancel_Click while it runs; the using
        // disposes it when the method exits.
        using var download = _download = new DownloadControl();
        InstallButton.IsEnabled = false;
        PauseButton.IsEnabled = true;
        try
        {
            // A folder text that GetFullPath rejects throws here and lands in the general catch as
            // a status message.
            var options = _options with { Directory = Path.GetFullPath(FolderBox.Text) };
            // False: an elevated setup took over, so this one just closes.
            if (await SetupInstallation.ForCurrentUser().RunAsync(options, download, ShowProgress))
                InstallationAccess.StartApplication(Path.Combine(options.Directory, SetupInstallation.ApplicationName), options.Directory);
            Close();
            return;
        }
        catch (OperationCanceledException) { StatusText.Text = "Installation cancelled; nothing was installed."; }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            ApplicationMessageBox.Show(this, exception.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        // Reached only after a cancel or a failure, so Install can run again.
        _download = null;
        InstallButton.IsEnabled = true;
        PauseButton.IsEnabled = false;
        PauseButton.Content = "Pause";
    }

    private void ShowProgress(long bytes, long size)
    {
        // The size is the archive size from the description, so 5,000,000 of 20,000,000 bytes
        // fills a quarter of the bar.
        DownloadProgress.Maximum = size;
        DownloadProgress.Value = bytes;
        StatusText.Text = $"Downloaded {bytes:N0} of {size:N0} bytes";
    }

    private void Pause_Click(object sender, RoutedEventArgs e)
    {
        if (_download is null) return;
        if (_download.IsPaused) _download.Resume();
        else _download.Pause();
        PauseButton.Content = _download.IsPaused ? "Resume" : "Pause";
    }

    // Without a running download, Cancel leaves setup.
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_download is null) Close();
        else _download.Cancel();
    }
}
