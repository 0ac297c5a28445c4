/*
 * Four named themes, valued 0 through 3 in declaration order.
 */
namespace PoE2Tool.UI.Theming;

public enum ApplicationTheme
{
    Legacy,
    Classic,
    Modern,
    MultiToolDark
}
