using System.Windows;
using PoE2Tool.UI;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.Examples.ClassicTheme;

/// <summary>
/// A host's part in switching the UI library to the Classic look: initialize the theme service,
/// select the MultiToolBrand preset (Classic theme, preset and its default frame), then show
/// themed message boxes.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ApplicationThemeService.Initialize(this);
        AppearancePresets.Select(AppearancePresets.IndexOf(AppearancePreset.MultiToolBrand));
        var answer = PoeMessageBox.Show("Do you like the Classic look?", "Classic theme example", MessageBoxButton.YesNo, MessageBoxImage.Question);
        PoeMessageBox.Show("You answered " + answer + ".", "Classic theme example");
        // Explicit shutdown, so closing the first dialog does not end the app before the second.
        Shutdown();
    }
}
