/*
 * Builds themed visuals in code: icon paths chosen by a string key, and a custom CheckBox
 * template. Colors are attached as dynamic resource references through keys from
 * ApplicationThemeService.Register, each with a default value. Each element is also marked with
 * SetPreserveAppearance. Glyph returns a standalone element, while CheckBoxTemplate changes the
 * CheckBox it is given.
 */
namespace PoE2Tool.UI.Theming;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

public static class OverlayControls
{
    /// <summary>
    /// Each key maps to path markup drawn in one small shared coordinate box, and Stretch.Uniform
    /// scales it to size by size. Any unknown key falls back to a plain square outline.
    /// </summary>
    public static FrameworkElement Glyph(string key, double size = 20)
    {
        var data = key switch
        { "close" => "M5,5 L19,19 M19,5 L5,19", "undo" => "M9,5 L3,10 9,15 M3,10 L14,10 C22,10 22,21 13,21", "play" => "M6,3 L21,12 6,21 Z",
            "pause" => "M5,4 L9,4 9,20 5,20 Z M15,4 L19,4 19,20 15,20 Z", "leaderboard" => "M3,19 L3,13 8,13 8,19 Z M9,19 L9,4 15,4 15,19 Z M16,19 L16,9 21,9 21,19 Z",
            "edit" => "M4,16 L16,4 20,8 8,20 3,21 Z M13,7 L17,11", "trash" => "M3,6 L21,6 M9,6 L9,3 15,3 15,6 M5,6 L6,21 18,21 19,6 M10,10 L10,17 M14,10 L14,17",
            "drag" => "M12,2 L12,22 M2,12 L22,12 M8,6 L12,2 16,6 M8,18 L12,22 16,18 M6,8 L2,12 6,16 M18,8 L22,12 18,16",
            "checkbox" => "M3,3 L21,3 21,21 3,21 Z M6,12 L10,16 18,7", "star" => "M12,2 L15,8 22,9 17,14 18,21 12,18 6,21 7,14 2,9 9,8 Z",
            "frame" => "M3,3 L21,3 21,21 3,21 Z M7,7 L17,7 17,17 7,17 Z", "transparency" => "M12,2 A10,10 0 1 0 12,22 A10,10 0 1 0 12,2 M12,2 L12,22 M12,6 L17,6 M12,10 L20,10 M12,14 L20,14 M12,18 L17,18",
            "compact" => "M2,8 L8,8 8,2 M8,8 L2,2 M22,16 L16,16 16,22 M16,16 L22,22", "move" => "M5,7 L5,7.1 M12,7 L12,7.1 M19,7 L19,7.1 M5,16 L5,16.1 M12,16 L12,16.1 M19,16 L19,16.1",
            "bullet" => "M3,5 L3,5.1 M3,12 L3,12.1 M3,19 L3,19.1 M8,5 L22,5 M8,12 L22,12 M8,19 L22,19", "dash" => "M3,6 L8,6 M12,6 L22,6 M3,17 L8,17 M12,17 L22,17",
            "submit" => "M12,19 L12,3 M6,9 L12,3 18,9 M3,16 L3,22 21,22 21,16", _ => "M5,5 L19,5 19,19 5,19 Z" };
        // The move and bullet icons draw segments only 0.1 long; with round caps each becomes a
        // dot, and move's thicker 3.3 stroke makes its dots larger.
        var path = new Path { Data = Geometry.Parse(data), StrokeThickness = key == "move" ? 3.3 : 1.9,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            Stretch = Stretch.Uniform, Width = size, Height = size };
        // These three keys are closed shapes that are filled rather than stroked; for them only
        // Fill gets a brush, so no outline is drawn.
        bool filled = key is "play" or "pause" or "leaderboard";
        // A resource reference rather than a fixed brush lets the color follow later theme
        // changes.
        path.SetResourceReference(filled ? Shape.FillProperty : Shape.StrokeProperty, ApplicationThemeService.Register("Foreground", "#FFE8D8B0"));
        ApplicationThemeService.SetPreserveAppearance(path, true);
        return path;
    }
    public static void CheckBoxTemplate(CheckBox box)
    {
        ApplicationThemeService.SetPreserveAppearance(box, true);
        box.FontSize = 13; box.Margin = new Thickness(0, 10, 0, 4); box.VerticalContentAlignment = VerticalAlignment.Center;
        box.SetResourceReference(Control.ForegroundProperty, ApplicationThemeService.Register("Foreground", "#FFE8D8B0"));
        // FrameworkElementFactory builds the template tree in code. The names Box and Check are
        // what the trigger setters below target by TargetName.
        var panel = new FrameworkElementFactory(typeof(StackPanel)); panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var mark = new FrameworkElementFactory(typeof(Border)); mark.Name = "Box";
        mark.SetValue(Border.WidthProperty, 20d); mark.SetValue(Border.HeightProperty, 20d); mark.SetValue(Border.BorderThicknessProperty, new Thickness(1.5));
        mark.SetResourceReference(Border.BorderBrushProperty, ApplicationThemeService.Register("Border", "#FFAA833F"));
        mark.SetResourceReference(Border.BackgroundProperty, ApplicationThemeService.Register("Background", "#FF17120C"));
        var check = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path)); check.Name = "Check";
        check.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M3,9 L7,13 15,3"));
        check.SetValue(Shape.StrokeThicknessProperty, 2.2);
        check.SetResourceReference(Shape.StrokeProperty, ApplicationThemeService.Register("Accent", "#FFE4B95E"));
        // The tick starts collapsed. Only IsChecked equal to true shows it, so false and the
        // indeterminate null state both leave the box empty.
        check.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        mark.AppendChild(check); panel.AppendChild(mark);
        // A ContentPresenter inside a ContentControl template picks up the CheckBox's Content,
        // which is placed 10 units right of the box.
        var text = new FrameworkElementFactory(typeof(ContentPresenter)); text.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center); panel.AppendChild(text);
        var template = new ControlTemplate(typeof(CheckBox)) { VisualTree = panel };
        var checked_ = new Trigger { Property = System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, Value = true };
        checked_.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible, "Check")); template.Triggers.Add(checked_);
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // Wrapping the accent key in DynamicResourceExtension keeps the hover border tied to the
        // theme resource instead of a fixed brush.
        hover.Setters.Add(new Setter(Border.BorderBrushProperty, new DynamicResourceExtension(ApplicationThemeService.Register("Accent", "#FFE4B95E")), "Box")); template.Triggers.Add(hover);
        // Assigning the template replaces whatever template the CheckBox had before.
        box.Template = template;
    }
}
