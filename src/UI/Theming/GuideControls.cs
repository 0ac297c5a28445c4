/*
 * Restyles plain buttons as themed guide actions. Apply gives a button a shared template parsed
 * once from XAML, and replaces string content with an icon-and-label grid built by ActionContent.
 * Two attached flags affect this: IsIllustrated makes Apply leave the button alone, and IsCurrent
 * triggers the template's wash and bold text. Colours come from ThemeResource roles, each with a
 * Legacy fallback value.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PoE2Tool.UI.Theming;

public static class GuideControls
{
    /// <summary>
    /// Parsed on the first Apply that gets past the IsIllustrated check, then shared by every later
    /// button.
    /// </summary>
    private static Style? style;

    /// <summary>
    /// Buttons marked true are skipped entirely by Apply.
    /// </summary>
    public static readonly DependencyProperty IsIllustratedProperty = DependencyProperty.RegisterAttached(
        "IsIllustrated", typeof(bool), typeof(GuideControls), new PropertyMetadata(false));

    /// <summary>
    /// Read by a template trigger that shows the full wash and bolds the text.
    /// </summary>
    public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.RegisterAttached(
        "IsCurrent", typeof(bool), typeof(GuideControls), new PropertyMetadata(false));

    /// <summary>
    /// The kinds top, bottom and play pick their own path. Any other kind, including the default
    /// link, gets the last path.
    /// </summary>
    internal static UIElement ActionContent(string text, string kind = "link")
    {
        string data = kind switch
        {
            "top" => "M2,3 L14,3 M3,11 L8,6 L13,11 M8,6 L8,15",
            "bottom" => "M2,13 L14,13 M3,5 L8,10 L13,5 M8,1 L8,10",
            "play" => "M4,2 L13,8 L4,14 Z",
            _ => "M9,2 L14,2 L14,7 M14,2 L6,10 M6,3 L2,3 L2,14 L13,14 L13,10"
        };
        // An auto-width column holds the icon, and a star column gives the label the remaining
        // width so it can wrap.
        var grid = new Grid { VerticalAlignment = VerticalAlignment.Center };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // Uniform stretch scales the path data to fit the 15 × 15 box. The 8-unit right margin
        // separates the icon from the label.
        var icon = new Path
        {
            Data = Geometry.Parse(data), Width = 15, Height = 15, Stretch = Stretch.Uniform,
            StrokeThickness = 1.6, Margin = new(0, 0, 8, 0),
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round
        };
        // The stroke follows the Foreground of the nearest ancestor Button, so the icon takes the
        // button's text colour. Outside a Button the binding has no source.
        icon.SetBinding(Path.StrokeProperty, new System.Windows.Data.Binding { RelativeSource = new(System.Windows.Data.RelativeSourceMode.FindAncestor, typeof(Button), 1), Path = new(nameof(Control.Foreground)) });
        grid.Children.Add(icon);
        // Leading ↪ and ↗ arrows and spaces are trimmed, so "↗ Open map" becomes "Open map".
        var label = new TextBlock { Text = text.TrimStart(new[] { '↪', '↗', ' ' }), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);
        return grid;
    }
    public static bool GetIsIllustrated(DependencyObject element) => (bool)element.GetValue(IsIllustratedProperty);
    public static void SetIsIllustrated(DependencyObject element, bool value) => element.SetValue(IsIllustratedProperty, value);
    public static bool GetIsCurrent(DependencyObject element) => (bool)element.GetValue(IsCurrentProperty);
    public static void SetIsCurrent(DependencyObject element, bool value) => element.SetValue(IsCurrentProperty, value);
    internal static void Apply(Button button, bool center = true)
    {
        if (GetIsIllustrated(button)) return;
        // The t: prefix names the MultiTool assembly, and it must match the built assembly for
        // ThemeResource and GuideControls.IsCurrent to resolve.
        style ??= (Style)XamlReader.Parse("""
<Style xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
       xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml"
       xmlns:t="clr-namespace:PoE2Tool.UI.Theming;assembly=MultiTool" TargetType="Button">
  <Setter Property="Background" Value="{t:ThemeResource Role=ActionBackground, Legacy='#38201812'}"/>
  <Setter Property="Foreground" Value="{t:ThemeResource Role=Foreground, Legacy='#FFE8D8B0'}"/>
  <Setter Property="BorderBrush" Value="{t:ThemeResource Role=Border, Legacy='#886A4C25'}"/>
  <Setter Property="BorderThickness" Value="1"/>
  <Setter Property="HorizontalContentAlignment" Value="Center"/>
  <Setter Property="VerticalContentAlignment" Value="Center"/>
  <Setter Property="FocusVisualStyle" Value="{x:Null}"/>
  <Setter Property="Cursor" Value="Hand"/>
  <Setter Property="Template"><Setter.Value>
    <ControlTemplate TargetType="Button">
      <Grid>
        <Border x:Name="Frame" CornerRadius="5" Background="{TemplateBinding Background}"
                BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}"/>
        <Border x:Name="Wash" CornerRadius="5" Opacity="0" IsHitTestVisible="False"
                Background="{t:ThemeResource Role=Background, Legacy='#804D3215'}"
                BorderBrush="{t:ThemeResource Role=Border, Legacy='#FFD4A84F'}" BorderThickness="1"/>
        <ContentPresenter Margin="{TemplateBinding Padding}" RecognizesAccessKey="False"
                          HorizontalAlignment="{TemplateBinding HorizontalContentAlignment}"
                          VerticalAlignment="Center"/>
      </Grid>
      <ControlTemplate.Triggers>
        <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Wash" Property="Opacity" Value="1"/></Trigger>
        <Trigger Property="IsKeyboardFocused" Value="True"><Setter TargetName="Wash" Property="Opacity" Value="1"/></Trigger>
        <Trigger Property="IsPressed" Value="True"><Setter TargetName="Wash" Property="Opacity" Value="0.65"/></Trigger>
        <Trigger Property="t:GuideControls.IsCurrent" Value="True"><Setter TargetName="Wash" Property="Opacity" Value="1"/><Setter Property="FontWeight" Value="Bold"/></Trigger>
        <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4"/></Trigger>
      </ControlTemplate.Triggers>
    </ControlTemplate>
  </Setter.Value></Setter>
</Style>
""");
        // Local values would take precedence over the style's setters, so they are cleared before
        // the style is assigned.
        button.ClearValue(Control.BackgroundProperty); button.ClearValue(Control.ForegroundProperty); button.ClearValue(Control.BorderBrushProperty);
        button.Style = style;
        // Text that contains "Watch" in any letter case, such as "watch guide", gets the play
        // icon, and other strings get the link icon. Content that is not a string is kept as it
        // is.
        if (button.Content is string text) button.Content = ActionContent(text, text.Contains("Watch", StringComparison.OrdinalIgnoreCase) ? "play" : "link");
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
        // Passing center as false leaves the button's own horizontal placement unchanged.
        if (center) button.HorizontalAlignment = HorizontalAlignment.Center;
    }
}
