namespace PoE2Tool.UI.WindowLayout;

/// <summary>Window messages that the window hooks compare against.</summary>
internal static class WindowMessages
{
    internal const int SetCursor = 0x0020;
    internal const int EnterSizeMove = 0x0231;
    internal const int ExitSizeMove = 0x0232;
}
