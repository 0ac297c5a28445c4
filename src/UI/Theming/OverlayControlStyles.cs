/*
 * Holds a themed Slider and Button style, built by parsing embedded XAML at runtime. ButtonStyle
 * reads the button style from one lazily built dictionary shared by all callers. Apply merges a
 * freshly parsed copy into each window, so windows do not share those resource instances.
 */
namespace PoE2Tool.UI.Theming;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

public static class OverlayControlStyles
{
    private static readonly Lazy<ResourceDictionary> Shared = new(CreateResources);
    /// <summary>
    /// Styles with a TargetType and no x:Key are stored under their type, so the Button type is the
    /// lookup key.
    /// </summary>
    public static Style ButtonStyle => (Style)Shared.Value[typeof(Button)];
    public static void Apply(Window window) => window.Resources.MergedDictionaries.Add(CreateResources());
    /// <summary>
    /// The Slider template keeps the track named PART_Track, which Slider looks up to place its
    /// thumb. The transparent repeat buttons on each side page the value by the large change on
    /// click. The transparent grid background makes the whole control area respond to the mouse. In
    /// the Button template, hover recolors the Surface border, and a disabled button drops to .45
    /// opacity.
    /// </summary>
    private static ResourceDictionary CreateResources() => (ResourceDictionary)XamlReader.Parse("""
<ResourceDictionary xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
  <Style TargetType="Slider">
    <Setter Property="Margin" Value="4,3"/><Setter Property="Height" Value="24"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Slider">
      <Grid Background="Transparent"><Border Height="3" Background="#665239" VerticalAlignment="Center"/>
        <Track x:Name="PART_Track" Minimum="{TemplateBinding Minimum}" Maximum="{TemplateBinding Maximum}" Value="{TemplateBinding Value}">
          <Track.DecreaseRepeatButton><RepeatButton Command="{x:Static Slider.DecreaseLarge}" Opacity="0"/></Track.DecreaseRepeatButton>
          <Track.IncreaseRepeatButton><RepeatButton Command="{x:Static Slider.IncreaseLarge}" Opacity="0"/></Track.IncreaseRepeatButton>
          <Track.Thumb><Thumb Width="10" Height="18"><Thumb.Template><ControlTemplate TargetType="Thumb"><Border Background="#D5B46C" BorderBrush="#F4D994" BorderThickness="1" CornerRadius="2"/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>
        </Track>
      </Grid>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
  <Style TargetType="Button">
    <Setter Property="Foreground" Value="#E8CF91"/><Setter Property="Background" Value="#211B13"/>
    <Setter Property="BorderBrush" Value="#80623B"/><Setter Property="BorderThickness" Value="1"/><Setter Property="Padding" Value="8,5"/>
    <Setter Property="Template"><Setter.Value><ControlTemplate TargetType="Button">
      <Border x:Name="Surface" Background="{TemplateBinding Background}" BorderBrush="{TemplateBinding BorderBrush}" BorderThickness="{TemplateBinding BorderThickness}" Padding="{TemplateBinding Padding}">
        <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center" TextElement.Foreground="{TemplateBinding Foreground}"/>
      </Border><ControlTemplate.Triggers><Trigger Property="IsMouseOver" Value="True"><Setter TargetName="Surface" Property="BorderBrush" Value="#E8BD65"/></Trigger><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value=".45"/></Trigger></ControlTemplate.Triggers>
    </ControlTemplate></Setter.Value></Setter>
  </Style>
</ResourceDictionary>
""");
}
