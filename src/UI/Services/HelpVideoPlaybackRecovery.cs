/*
 * Builds the fallback links shown when Windows cannot play a help video. One link opens the
 * Windows media components page, and the other opens a section of the help website chosen from the
 * video's file name. Both links open through the shell, and if no browser can be started, a
 * message box shows the address to visit instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace PoE2Tool.UI.Services
{
    internal static class HelpVideoPlaybackRecovery
    {
        internal const string WindowsComponentsUrl =
            "https://support.microsoft.com/en-us/windows/experience/platform-variants/media-feature-pack-for-windows-n";
        internal const string Status =
            "Windows could not play this video. Check Windows media components, or watch this guide on help-site.example.";

        /// <summary>
        /// Keys are video file names without their extension, compared ignoring case, and values
        /// are the anchor appended to the help site address.
        /// </summary>
        private static readonly Dictionary<string, string>
            GuideAnchors = new(StringComparer.OrdinalIgnoreCase)
            {
                ["price-checker"] = "price-checker",
                ["item-info-overlay"] = "item-info",
                ["economy-overlay"] = "economy-overlay",
                ["rune-rewards-overlay"] = "rune-rewards",
                ["campaign-overlay"] = "campaign-overlay",
                ["poe-ninja-heatmap"] = "poe-ninja-heatmap",
                ["selection-wheel-overlay"] = "selection-wheel-overlay",
                ["instill-annoint-overlay"] = "instilling-calculator",
                ["well-of-souls-overlay"] = "well-of-souls",
                ["stash-overlay"] = "stash-overlay",
                ["investment-currency-flipping-overlay"] = "investment-currency-flipping",
                ["inventory-value-overlay"] = "inventory-value",
                ["regex-overlay"] = "regex-overlay",
                ["regex-building-feature"] = "regex-builders",
                ["service-board"] = "service-board",
                ["ritual-loot-overlay"] = "ritual-loot",
                ["quick-upgrade-overlay"] = "quick-upgrade-overlay",
                ["scroll-click-feature"] = "scroll-click",
                ["add-item-trade-link-feature"] = "trade-link",
                ["favourites-info"] = "favourites",
                ["build-planner-import"] = "build-planner",
                ["multitool-tips"] = "multitool-tips",
                ["customize-ui"] = "customize-ui"
            };
        internal static string GetGuideUrl(string videoFileName)
        {
            var feature = Path.GetFileNameWithoutExtension(videoFileName);
            // A name not in the table gets the general features anchor. Example:
            // "Price-Checker.mp4" matches the price-checker key despite its casing.
            return "https://help-site.example/#" +
                (GuideAnchors.TryGetValue(feature, out var anchor) ? anchor : "features");
        }
        internal static void OpenWindowsComponents(Window owner)
            => Open(owner, WindowsComponentsUrl);

        internal static void OpenGuide(Window owner, Uri source)
            => Open(owner, GetGuideUrl(
                source.IsFile ? source.LocalPath : source.AbsolutePath));

        private static void Open(Window owner, string target)
        {
            try
            {
                // UseShellExecute hands the address to the system's default handler for it rather
                // than starting it as a program.
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
                when (ex is Win32Exception or InvalidOperationException)
            {
                PoeMessageBox.Show(
                    owner,
                    "Windows could not open your browser. Please visit " +
                    target,
                    "Video playback",
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
        }
    }
}
