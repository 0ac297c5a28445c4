/*
 * Eighteen named values numbered from zero in declaration order: None is 0 and MultiToolLogo is
 * 17.
 */
namespace PoE2Tool.UI.Theming;

public enum WindowFrameStyle
{
    None,
    Dragon,
    Runic,
    Nocturne,
    Astral,
    Thorn,
    Onyx,
    Cathedral,
    Ironwood,
    Wyrm,
    Gloam,
    Dread,
    Scarab,
    Tempest,
    Bloodthorn,
    MultiTool,
    MultiToolBrand,
    MultiToolLogo
}
