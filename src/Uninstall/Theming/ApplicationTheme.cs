/*
 * Declares the theme and appearance-preset choices; the uninstaller's message box checks only
 * whether the saved theme is Classic.
 */
namespace PoE2Tool.UI.Theming;

public enum ApplicationTheme
{
    Legacy,
    Classic
}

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
