/*
 * Picks the artwork for launcher buttons. Two actions load a dedicated custom icon. Every other
 * action id is first collapsed to an overlay identity and then mapped to a display name. That name
 * is passed, together with the raw action id, to MultiToolArtwork.Icon. HandleIcon wraps the
 * result in a square Image sized for a drag handle.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PoE2Tool.UI.Theming;

/// <summary>Reuses the repository's per-function overlay artwork for launcher controls.</summary>
public static class OverlayLauncherArtwork
{
    public static ImageSource? Icon(string action, string title = "")
    {
        // Launchers for these utilities have dedicated artwork; other actions
        // keep their generic identity-aware MultiTool icon.
        var artwork = action switch
        {
            "CommunityCrafts" => NavigationArtwork.LoadCustomIcon("CommunityCraftsEmblem"),
            "KeyboardLayoutOverlay" => NavigationArtwork.LoadCustomIcon("SelectionWheelKeyboard"),
            _ => null
        };
        // Returns early, so the "CommunityCrafts" entry in the mapping below is reached only when
        // its custom icon fails to load.
        if (artwork is not null) return artwork;

        // Map launcher actions to their actual overlay identities before deriving art.
        var identity = action.StartsWith("RegexOverlay:", StringComparison.Ordinal)
            ? "RegexOverlay"
            : action;
        // Action ids are implementation names; translate recurring launcher
        // actions back to their visible functional identity before tile selection.
        var displayIdentity = identity switch
        {
            "WhiteboardOverlay" => "Whiteboard",
            "LootFilterOverlay" => "Loot Filter Editor",
            "KeyboardLayoutOverlay" => "Keyboard Layout",
            "OpenEconomyWebsite" => "Economy",
            "CampaignOverlayToggle" => "Campaign Overlay",
            "RuneNinjaHold" => "guide:help_overlay_rune_rewards",
            "ClassWheel" => "Class Ascendancy Picker",
            "WellOfSoulsRevealed" => "Well of Souls",
            "PublicStashTrackerOverlay" => "Inventory Value Overlay",
            "InvestmentCurrencyFlippingOverlay" => "Investment Overlay",
            "PlayerCardTrust" => "Player Card / Trust",
            "ServiceBoardOverlay" => "Service Board",
            "RitualLootScan" => "Ritual Loot Overlay",
            "RegexOverlay" => "Regex Overlay",
            "EconomyViewerOverlay" => "guide:help_overlay_economy",
            "QuickUpgradeProfileOverlay" => "Quick Upgrade",
            "BuildCharacter" => "PoB Import",
            "FavoritesView" or "Favorites" => "Favourites",
            "InstillingCalculatorOverlay" => "Instill Annoint",
            "CraftingSimulator" => "Crafting Calculator",
            "CommunityCrafts" => "Craft History",
            "PoeNinjaHeatmapOverlay" => "PoE Ninja Heatmap",
            _ => string.IsNullOrWhiteSpace(title) ? action : title
        };
        // Both the translated name and the original action id are passed on, so the artwork can
        // still tell apart actions that share a display name.
        return MultiToolArtwork.Icon(displayIdentity, action, true);
    }

    public static Size HandleSize => new(30d, 28d);
    public static Image HandleIcon(string action, double size = 24d)
    {
        // Calls Icon without a title, so ids that are not mapped use the action id itself as the
        // display identity.
        var image = new Image { Source = Icon(action), Width = size, Height = size, Stretch = Stretch.Uniform };
        // Marks the image through ApplicationThemeService's preserve-appearance setting.
        ApplicationThemeService.SetPreserveAppearance(image, true);
        return image;
    }
}
