/*
 * Starts setup by applying the legacy theme, verifying the initiating user from the command-line
 * arguments, and then showing the main window built from the parsed options.
 */
using System.Windows;
using PoE2Tool.Shared;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.Setup;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplicationThemeService.Initialize(this);
        ApplicationThemeService.Apply(ApplicationTheme.Legacy);
        try
        {
            InstallationAccess.VerifyInitiatingUser(e.Args);
            var window = new MainWindow(SetupOptions.Parse(e.Args));
            MainWindow = window;
            window.Show();
        }
        catch (Exception exception)
        {
            // Any exception from verification, option parsing or window creation is shown in full,
            // and the process ends with exit code 1.
            ApplicationMessageBox.Show(exception.ToString(), "PoE2 MultiTool Setup", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
