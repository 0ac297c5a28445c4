/*
 * XAML markup extension that supplies a typed layout value that differs between themes. Kind names
 * the value type, and Classic and Legacy hold the text for each theme. Once all three are set, the
 * resource key comes from ApplicationThemeService.Register, and because the class is a
 * DynamicResourceExtension the value keeps following resource changes. Resolve turns text into the
 * typed value through the type's TypeConverter using invariant culture.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace PoE2Tool.UI.Theming;

/// <summary>Parsed, typed layout tokens that continue to observe Theme changes.</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LayoutResourceExtension : DynamicResourceExtension
{
    private string kind = nameof(Thickness);
    private string classic = "0";
    private string legacy = "0";
    /// <summary>
    /// These flags record whether each property was explicitly set, since the default strings alone
    /// do not count as set.
    /// </summary>
    private bool hasKind, hasClassic, hasLegacy;

    public string Kind
    {
        get => kind;
        set { kind = value; hasKind = true; UpdateKey(); }
    }

    public string Classic
    {
        get => classic;
        set { classic = value; hasClassic = true; UpdateKey(); }
    }

    public string Legacy
    {
        get => legacy;
        set { legacy = value; hasLegacy = true; UpdateKey(); }
    }

    /// <summary>
    /// Until all three are set, a placeholder key is built from the current values. For example,
    /// setting only Kind=Double gives "MultiTool.Layout.Double.0.0".
    /// </summary>
    private void UpdateKey() => ResourceKey = hasKind && hasClassic && hasLegacy
        ? ApplicationThemeService.Register("Layout/" + Kind + "/" + Classic, Legacy)
        : "MultiTool.Layout." + kind + "." + classic + "." + legacy;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // A missing property fails here at load time instead of silently using its default.
        if (!hasKind || !hasClassic || !hasLegacy) throw new InvalidOperationException("LayoutResource requires Kind, Classic and Legacy values.");
        ResourceKey = ApplicationThemeService.Register("Layout/" + Kind + "/" + Classic, Legacy);
        // Inside a Style Setter the extension itself is returned, so the setter keeps a dynamic
        // reference rather than a value resolved now.
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget { TargetObject: Setter })
            return this;
        return base.ProvideValue(serviceProvider);
    }

    internal static object Resolve(string kind, string value)
    {
        // "Int" is the only kind that differs from its type's name, and unknown kinds throw. For
        // example, ("Thickness", "4,2") yields a Thickness of 4,2,4,2.
        Type type = kind switch
        {
            nameof(Thickness) => typeof(Thickness),
            nameof(GridLength) => typeof(GridLength),
            nameof(DataGridLength) => typeof(DataGridLength),
            "Int" => typeof(int),
            nameof(Double) => typeof(double),
            nameof(Boolean) => typeof(bool),
            nameof(DataGridGridLinesVisibility) => typeof(DataGridGridLinesVisibility),
            nameof(Orientation) => typeof(Orientation),
            nameof(HorizontalAlignment) => typeof(HorizontalAlignment),
            nameof(VerticalAlignment) => typeof(VerticalAlignment),
            nameof(Visibility) => typeof(Visibility),
            nameof(TextWrapping) => typeof(TextWrapping),
            nameof(TextTrimming) => typeof(TextTrimming),
            nameof(TextAlignment) => typeof(TextAlignment),
            nameof(ScrollBarVisibility) => typeof(ScrollBarVisibility),
            nameof(SizeToContent) => typeof(SizeToContent),
            _ => throw new ArgumentException("Unsupported layout value: " + kind)
        };
        return TypeDescriptor.GetConverter(type).ConvertFrom(null, CultureInfo.InvariantCulture, value)!;
    }
}
