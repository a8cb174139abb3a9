/*
 * Remembers, for each bundle's content hash, whether a cached copy exists or recompression gained
 * nothing (skipped), and when it was last used. It lives in a tab-separated file in the cache
 * folder, rewritten when an entry changes, so it survives restarts and entries unused for longer
 * than the retention days are dropped at start with their cached files. Load prefixes on any
 * thread and the cache worker share it, so every member takes m_Lock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FastAssetBundleLoader.Helpers;

namespace FastAssetBundleLoader.Managers;

internal sealed class MetadataStore
{
    private const string c_Skipped = "skipped";
    private const string c_Cached = "cached";

    private readonly string m_MetadataPath;
    private readonly object m_Lock = new();
    private readonly Dictionary<string, (bool Skip, DateTime LastUsedUtc)> m_Entries = new(StringComparer.OrdinalIgnoreCase);

    public MetadataStore(string metadataPath, string cachePath, int retentionDays)
    {
        m_MetadataPath = metadataPath;
        if (File.Exists(metadataPath))
        {
            foreach (string[] fields in File.ReadAllLines(metadataPath).Select(line => line.Split('\t')))
            {
                // A line that does not hold a hash, a state and a time is not an entry.
                if (fields.Length == 3 && DateTime.TryParse(fields[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime lastUsedUtc))
                {
                    m_Entries[fields[0]] = (fields[1] == c_Skipped, lastUsedUtc);
                }
            }
        }

        DateTime oldestKept = DateTime.UtcNow.AddDays(-retentionDays);
        List<string> expiredHashes = m_Entries.Where(entry => entry.Value.LastUsedUtc < oldestKept).Select(entry => entry.Key).ToList();
        foreach (string hash in expiredHashes)
        {
            m_Entries.Remove(hash);
            FileHelper.TryDeleteFile(Path.Combine(cachePath, $"{hash}.assetbundle"), out _);
        }

        if (expiredHashes.Count > 0)
        {
            Save();
        }
    }

    /// <summary>
    /// A known hash is marked used now, so that retention keeps it across restarts.
    /// </summary>
    public bool TryGetAndTouch(string hash, out bool skip)
    {
        lock (m_Lock)
        {
            if (!m_Entries.TryGetValue(hash, out var entry))
            {
                skip = false;
                return false;
            }

            skip = entry.Skip;
            m_Entries[hash] = (entry.Skip, DateTime.UtcNow);
            Save();
            return true;
        }
    }

    public void SaveCached(string hash) => Set(hash, skip: false);

    public void SaveSkipped(string hash) => Set(hash, skip: true);

    public void Delete(string hash)
    {
        lock (m_Lock)
        {
            if (m_Entries.Remove(hash))
            {
                Save();
            }
        }
    }

    private void Set(string hash, bool skip)
    {
        lock (m_Lock)
        {
            m_Entries[hash] = (skip, DateTime.UtcNow);
            Save();
        }
    }

    private void Save()
    {
        File.WriteAllLines(m_MetadataPath, m_Entries.Select(entry =>
            $"{entry.Key}\t{(entry.Value.Skip ? c_Skipped : c_Cached)}\t{entry.Value.LastUsedUtc.ToString("o", CultureInfo.InvariantCulture)}"));
    }
}
