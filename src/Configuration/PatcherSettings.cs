/*
 * The patcher's settings, bound in BepInEx's own config folder as FastAssetBundleLoader.cfg so a
 * player can edit them there; the file is written with the defaults when an entry is missing.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace FastAssetBundleLoader.Configuration;

internal static class PatcherSettings
{
    private const string c_Section = "AssetBundleCache";

    public static bool AssetBundleCacheEnabled { get; private set; }

    public static string CachePath { get; private set; } = string.Empty;

    public static int CacheRetentionDays { get; private set; }

    public static int MinimumFreeDiskSpaceGb { get; private set; }

    public static void Initialize()
    {
        var config = new ConfigFile(Path.Combine(Paths.ConfigPath, "FastAssetBundleLoader.cfg"), true);
        AssetBundleCacheEnabled = config.Bind(c_Section, "Enabled", true,
            "Load asset bundles from LZ4 copies kept in the shared cache.").Value;
        CachePath = config.Bind(c_Section, "CachePath", Path.Combine(Paths.CachePath, "FastAssetBundleLoader"),
            "Folder of the cache; game instances that name the same folder share it, one at a time.").Value;
        CacheRetentionDays = config.Bind(c_Section, "RetentionDays", 30,
            "Cached bundles unused for this many days are deleted at start.").Value;
        MinimumFreeDiskSpaceGb = config.Bind(c_Section, "MinimumFreeDiskSpaceGb", 10,
            "Nothing is cached while the cache's drive has less free space than this, in GB.").Value;
    }
}
