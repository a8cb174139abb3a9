/*
 * Checks free disk space before the cache writes, so caching never fills the player's drive.
 */
using System;
using System.IO;
using System.Linq;

namespace FastAssetBundleLoader.Helpers;

internal static class DriveHelper
{
    /// <summary>
    /// The drive is the one with the longest root that holds the path, so a folder on a mounted
    /// drive is measured on that drive rather than on the system's root.
    /// </summary>
    public static bool HasDriveSpaceOnPath(string path, int minimumFreeGb)
    {
        char separator = Path.DirectorySeparatorChar;
        StringComparison comparison = separator == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        string fullPath = Path.GetFullPath(path).TrimEnd(separator) + separator;
        DriveInfo drive = DriveInfo.GetDrives()
            .Where(candidate => fullPath.StartsWith(candidate.RootDirectory.FullName.TrimEnd(separator) + separator, comparison))
            .OrderByDescending(candidate => candidate.RootDirectory.FullName.Length)
            .First();
        return drive.AvailableFreeSpace >= minimumFreeGb * 1024L * 1024 * 1024;
    }
}
