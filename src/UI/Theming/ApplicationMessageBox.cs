using System.Windows;

namespace PoE2Tool.UI.Theming;

/// <summary>
/// Routes application messages to the active visual system.
/// Classic keeps the themed dialog; other themes use native WPF message boxes.
/// </summary>
internal static class ApplicationMessageBox
{
    internal static MessageBoxResult Show(
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image)
        => Show(null, message, title, buttons, image);

    /// <summary>
    /// The Classic theme uses the themed dialog; every other theme uses the WPF message box, with
    /// an owner only when one is given.
    /// </summary>
    internal static MessageBoxResult Show(
        Window? owner,
        string message,
        string title,
        MessageBoxButton buttons,
        MessageBoxImage image)
    {
        if (ApplicationThemeService.Current == ApplicationTheme.Classic)
            return PoeMessageBox.Show(owner, message, title, buttons, image);

        return owner is null
            ? MessageBox.Show(message, title, buttons, image)
            : MessageBox.Show(owner, message, title, buttons, image);
    }
}
