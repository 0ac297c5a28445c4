/*
 * Reads a file's four-part version from its version resource; IsNewer is true only when the
 * candidate's version is strictly greater.
 */
using System.Diagnostics;

namespace PoE2Tool.Setup;

internal static class UninstallerVersion
{
    internal static Version Read(string path)
    {
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        return new(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
    }

    internal static bool IsNewer(string candidate, string installed) =>
        Read(candidate) > Read(installed);
}
