/*
 * A dynamic resource markup extension whose key comes from a role and legacy name pair registered
 * with ApplicationThemeService, defaulting to Background and Transparent.
 */
using System.Windows;
using System.Windows.Markup;

namespace PoE2Tool.UI.Theming;

[MarkupExtensionReturnType(typeof(object))]
public sealed class ThemeResourceExtension : DynamicResourceExtension
{
    private string? role = "Background";
    private string? legacy = "Transparent";
    private bool hasLegacy;
    private bool hasRole;

    public string? Role
    {
        get => role;
        set { role = value; hasRole = true; UpdateKey(); }
    }

    public string? Legacy
    {
        get => legacy;
        set { legacy = value; hasLegacy = true; UpdateKey(); }
    }

    /// <summary>
    /// Until both properties have been set, a formatted placeholder key is used; for example,
    /// setting only Role to Text gives "MultiTool.Theme.Text.Transparent".
    /// </summary>
    private void UpdateKey() =>
        ResourceKey = hasRole && hasLegacy
            ? ApplicationThemeService.Register(role, legacy)
            : $"MultiTool.Theme.{role}.{legacy}";

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Registration happens here regardless of which properties were set, so unset ones
        // contribute their defaults.
        ResourceKey = ApplicationThemeService.Register(Role, Legacy);
        // Setters keep the extension itself so the resource reference is resolved
        // when the style is applied.
        if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget target &&
            target.TargetObject is Setter)
            return this;
        return base.ProvideValue(serviceProvider);
    }
}
