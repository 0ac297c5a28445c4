using PoE2Tool.UI.Services;

namespace PoE2Tool.Tests;

public class HelpVideoPlaybackRecoveryTests
{
    /// <summary>
    /// Case in the file name and extension is ignored. A name with no known anchor falls back to
    /// the features section.
    /// </summary>
    [Theory]
    [InlineData("/media/help/Item-Info-Overlay.MP4", "https://help-site.example/#item-info")]
    [InlineData("/media/help/unknown-feature.mp4", "https://help-site.example/#features")]
    public void GetGuideUrl_PicksAnchorByFileNameIgnoringCase(string video, string expected)
        => Assert.Equal(expected, HelpVideoPlaybackRecovery.GetGuideUrl(video));
}
