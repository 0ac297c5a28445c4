using System;
using System.Windows;
using System.Windows.Controls;
using PoE2Tool.UI.Services;
using PoE2Tool.UI.Theming;

namespace PoE2Tool.UI;

public static class PoeMessageBox
{
    /// <summary>
    /// Styled message with no MultiTool owner window. Safe to call from a background thread —
    /// marshals to the dispatcher itself.
    /// </summary>
    public static void ShowStandalone(string message, string title = "PoE2 Tool")
        => Show(message, title);

    /// <summary>
    /// Styled information message with an extra action button beside OK — for
    /// notices that need a choice. The action button runs the given action.
    /// </summary>
    public static void ShowAction(Window? owner, string message, string title, string actionLabel, Action action)
    {
        // Same marshalling as Show. The background caller waits here until the dialog has been
        // dismissed.
        if (System.Windows.Application.Current is { } app && !app.Dispatcher.CheckAccess())
        {
            app.Dispatcher.Invoke(() => ShowAction(owner, message, title, actionLabel, action));
            return;
        }
        var window = Create(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information, false);
        // Widened so the extra button fits next to OK.
        WindowFrameService.SetHasOwnFrame(window, true);
        // Max keeps any larger size already set on the window. Width never drops below 560 and
        // height never below 380.
        window.Width = Math.Max(window.Width, 560);
        window.Height = Math.Max(window.Height, 380);
        // Must run before ShowDialog, because ShowDialog blocks until the window closes.
        window.AddAction(actionLabel, action); // injects the action button before showing
        window.ShowDialog();
    }

    public static MessageBoxResult Show(string message, string title = "PoE2 Tool", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => Show(null, message, title, buttons, image);

    public static MessageBoxResult Show(Window? owner, string message, string title = "PoE2 Tool", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage image = MessageBoxImage.None)
        => Show(owner, message, title, buttons, image, false);

    /// <summary>Plain-text message shown with an opaque frame.</summary>
    internal static MessageBoxResult ShowWithOpaqueFrame(Window? owner, string message, string title, MessageBoxButton buttons = MessageBoxButton.OK)
        => Show(owner, message, title, buttons, MessageBoxImage.None, plainMessage: true, opaqueFrame: true);

    private static MessageBoxResult Show(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image, bool plainMessage, bool opaqueFrame = false)
    {
        // Off the UI thread, this re-enters itself on the dispatcher. Invoke blocks the calling
        // thread until the dialog closes, so the caller still gets the real result. With no
        // Application, it runs on the current thread.
        if (System.Windows.Application.Current is { } app && !app.Dispatcher.CheckAccess())
        {
            return app.Dispatcher.Invoke(() => Show(owner, message, title, buttons, image, plainMessage, opaqueFrame));
        }
        var window = Create(owner, message, title, buttons, image, plainMessage, opaqueFrame);
        window.ShowDialog();
        // Read after ShowDialog returns, once the user has picked a button or closed the window.
        return window.Result;
    }

    public static void ShowStyled(Window? owner, string message, string title = "PoE2 Tool")
        => Show(owner, message, title);

    /// <summary>
    /// A styled message with no MultiTool owner window, shown non-blocking with
    /// <see cref="System.Windows.Window.Show"/> so a caller that is about to close
    /// does not leave a modal child behind.
    /// </summary>
    public static void ShowStyledDetached(string message, string title = "PoE2 Tool")
        => Create(null, message, title, MessageBoxButton.OK, MessageBoxImage.None, false).Show();

    public static MessageBoxResult ConfirmExit(Window? owner, string message, string title = "Close MultiTool")
        => Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.None);

    public static MessageBoxResult ConfirmDanger(Window? owner, string message, string title)
        => Show(owner, message, title, MessageBoxButton.YesNo);

    /// <summary>
    /// A yes/no confirmation without a warning glyph.
    /// </summary>
    public static MessageBoxResult Confirm(Window? owner, string message, string title = "PoE2 Tool")
        => Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.None);

    /// <summary>
    /// Yes/no confirmation with the message shown as plain text.
    /// </summary>
    internal static MessageBoxResult ConfirmPlain(Window? owner, string message, string title)
        => Show(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.None, plainMessage: true);

    /// <summary>
    /// Yes/no confirmation for overwriting a regex.
    /// </summary>
    public static MessageBoxResult ConfirmOverwrite(Window? owner, string message, string title = "Overwrite regex?")
        => Show(owner, message, title, MessageBoxButton.YesNo);

    /// <summary>
    /// Yes/No confirmation with one extra opt-in checkbox (e.g. "Also reset
    /// settings & overlay preferences"). Returns the button result plus whether
    /// the checkbox was ticked. Renders as our own styled window — no OS box.
    /// </summary>
    public static (MessageBoxResult Result, bool OptionChecked) ConfirmWithOption(Window? owner, string message, string title, string option)
    {
        // Always built with Yes/No buttons and the Warning image, then given extra warning
        // emphasis.
        var window = Create(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning, false);
        window.EmphasizeWarning();
        var checkbox = window.AddOption(option);
        window.ShowDialog();
        // IsChecked is nullable. Comparing with true turns an unset or indeterminate box into
        // false.
        return (window.Result, checkbox.IsChecked == true);
    }

    private static PoeMessageBoxWindow Create(Window? owner, string message, string title, MessageBoxButton buttons, MessageBoxImage image, bool plainMessage = false, bool opaqueFrame = false)
    {
        // Plays the error sound when the image is Error, or when the title holds the whole word
        // "error", "failed" or "failure" in any case. "Failed to save" matches, but "Errors" does
        // not, because \b needs a non-word character after the word. The sound plays as soon as
        // the window is built, before it is shown, for every entry point including confirmations.
        if (image == MessageBoxImage.Error || System.Text.RegularExpressions.Regex.IsMatch(title, @"\b(error|failed|failure)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            ErrorSoundService.Play();
        }

        var window = new PoeMessageBoxWindow(title, message, buttons, image, false, false, null, plainMessage, opaqueFrame);
        // Parent to the owner only when it has a live window handle; otherwise centre on screen.
        if (owner is not null && new System.Windows.Interop.WindowInteropHelper(owner).Handle != IntPtr.Zero)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return window;
    }

    internal static void ApplyAppButtonTemplate(System.Windows.Controls.Button button, System.Windows.Media.Color normalBackground, System.Windows.Media.Color hoverBackground, System.Windows.Media.Color pressedBackground, System.Windows.Media.Color normalBorder, System.Windows.Media.Color hoverBorder, bool preserveColors = false)
    {
        var template = new ControlTemplate(typeof(System.Windows.Controls.Button));
        var root = new FrameworkElementFactory(typeof(System.Windows.Controls.Border));
        // The triggers' setters target the border by this name.
        root.Name = "Root";
        root.SetValue(System.Windows.Controls.Border.BackgroundProperty, new TemplateBindingExtension(System.Windows.Controls.Button.BackgroundProperty));
        root.SetValue(System.Windows.Controls.Border.BorderBrushProperty, new TemplateBindingExtension(System.Windows.Controls.Button.BorderBrushProperty));
        root.SetValue(System.Windows.Controls.Border.BorderThicknessProperty, new TemplateBindingExtension(System.Windows.Controls.Button.BorderThicknessProperty));
        // A resource reference rather than a fixed value, so the corner radius follows the theme.
        // "6" is the registered default.
        root.SetResourceReference(System.Windows.Controls.Border.CornerRadiusProperty, ApplicationThemeService.Register("Radius", "6"));
        if (preserveColors)
        {
            // Keep the requested button colours authoritative instead of letting
            // theme colouring replace them.
            root.SetValue(Theming.ApplicationThemeService.PreserveAppearanceProperty, true);
        }
        var presenter = new FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Lets an underscore in a button label mark its access key.
        presenter.SetValue(System.Windows.Controls.ContentPresenter.RecognizesAccessKeyProperty, true);
        // Only string content gets the TextBlock template. Other content, such as elements, is
        // presented as-is.
        if (preserveColors && button.Content is string)
        {
            // ContentPresenter chooses black for its content when the template
            // provides no foreground template. Preserve strings with their
            // explicit Button.Foreground.
            presenter.SetValue(System.Windows.Documents.TextElement.ForegroundProperty, new TemplateBindingExtension(System.Windows.Controls.Button.ForegroundProperty));
            var text = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock));
            // A Binding with no path binds to the DataContext. Inside a ContentTemplate, that is
            // the button's string content itself.
            text.SetBinding(System.Windows.Controls.TextBlock.TextProperty, new System.Windows.Data.Binding());
            text.SetValue(Theming.ApplicationThemeService.PreserveAppearanceProperty, true);
            presenter.SetValue(System.Windows.Controls.ContentPresenter.ContentTemplateProperty, new DataTemplate { VisualTree = text });
        }
        root.AppendChild(presenter);
        template.VisualTree = root;
        // Triggers added later win when several are true. Pressed is added after hover, so a
        // pressed button shows the pressed colours even while the mouse is over it.
        var hover = new Trigger { Property = System.Windows.UIElement.IsMouseOverProperty, Value = true };
        // Preserve mode uses fixed brushes. Otherwise the colour is registered as a theme resource
        // and referenced dynamically, so it changes on theme switch.
        hover.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, preserveColors ? new System.Windows.Media.SolidColorBrush(hoverBackground) : new DynamicResourceExtension(Theming.ApplicationThemeService.Register("Background", hoverBackground.ToString())), "Root"));
        hover.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, preserveColors ? new System.Windows.Media.SolidColorBrush(hoverBorder) : new DynamicResourceExtension(Theming.ApplicationThemeService.Register("Border", hoverBorder.ToString())), "Root"));
        template.Triggers.Add(hover);
        var pressed = new Trigger { Property = System.Windows.Controls.Primitives.ButtonBase.IsPressedProperty, Value = true };
        pressed.Setters.Add(new Setter(System.Windows.Controls.Border.BackgroundProperty, preserveColors ? new System.Windows.Media.SolidColorBrush(pressedBackground) : new DynamicResourceExtension(Theming.ApplicationThemeService.Register("Background", pressedBackground.ToString())), "Root"));
        // The pressed state reuses the hover border colour. There is no separate pressed border
        // parameter.
        pressed.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, preserveColors ? new System.Windows.Media.SolidColorBrush(hoverBorder) : new DynamicResourceExtension(Theming.ApplicationThemeService.Register("Border", hoverBorder.ToString())), "Root"));
        template.Triggers.Add(pressed);
        if (preserveColors)
        {
            button.Background = new System.Windows.Media.SolidColorBrush(normalBackground);
            button.BorderBrush = new System.Windows.Media.SolidColorBrush(normalBorder);
            // In preserve mode the focus trigger is added last, so a keyboard-focused button keeps
            // the hover border even while hovered or pressed. With FocusVisualStyle cleared below,
            // this border is the only focus cue.
            var focus = new Trigger { Property = System.Windows.UIElement.IsKeyboardFocusedProperty, Value = true };
            focus.Setters.Add(new Setter(System.Windows.Controls.Border.BorderBrushProperty, new System.Windows.Media.SolidColorBrush(hoverBorder), "Root"));
            template.Triggers.Add(focus);
        }
        else
        {
            // Keep theme resource references so the colours follow theme switching.
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, Theming.ApplicationThemeService.Register("Background", normalBackground.ToString()));
            button.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, Theming.ApplicationThemeService.Register("Border", normalBorder.ToString()));
        }
        // Removes the default dashed focus rectangle that would otherwise sit over the rounded
        // border.
        button.FocusVisualStyle = null;
        button.Template = template;
    }
}
