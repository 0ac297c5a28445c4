/*
 * Named presets, valued 0 through 9 in declaration order.
 */
namespace PoE2Tool.UI.Theming;

public enum AppearancePreset
{
    Original,
    CleanGold,
    Slate,
    Minimal,
    Obsidian,
    Aether,
    Verdant,
    Dusk,
    MultiTool,
    MultiToolBrand
}
