/*
 * Decides, for each bundle's content hash, whether to use an existing cached copy, skip caching,
 * or queue the bundle for recompression. A hash set of in-flight hashes stops the same bundle from
 * being queued twice. A single worker drains the queue one bundle at a time. It runs Unity's LZ4
 * runtime recompression on the main thread and records the result in the metadata store as cached
 * or skipped. m_QueueLock guards the in-flight set, the queue and the processing flag together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using FastAssetBundleLoader.Helpers;
using UnityEngine;

namespace FastAssetBundleLoader.Managers;

internal sealed class AssetBundleCacheManager
{
    private readonly string m_CachePath;
    private readonly MetadataStore m_MetadataStore;
    private readonly int m_MinimumFreeDiskSpaceGb;
    private readonly string m_TempPath;
    private readonly object m_QueueLock = new();
    /// <summary>
    /// A hash stays here from when it is reserved until the worker finishes with it, or until
    /// queueing fails.
    /// </summary>
    private readonly HashSet<string> m_InFlightHashes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<PendingBundle> m_PendingBundles = new();

    /// <summary>
    /// True while a worker is scheduled or running. It is only read and written under m_QueueLock.
    /// </summary>
    private bool m_IsProcessingQueue;

    public AssetBundleCacheManager(string cachePath, MetadataStore metadataStore, int minimumFreeDiskSpaceGb)
    {
        m_CachePath = cachePath;
        m_MetadataStore = metadataStore;
        m_MinimumFreeDiskSpaceGb = minimumFreeDiskSpaceGb;
        m_TempPath = Path.Combine(cachePath, "temp");
        Directory.CreateDirectory(m_CachePath);
        Directory.CreateDirectory(m_TempPath);
        // Temp copies left by an earlier run are removed at startup; the exclusive cache lock
        // means no other instance is still using them.
        DeleteTemporaryFiles();
    }

    /// <summary>
    /// Returns true only when a valid cached copy already exists. When the bundle is queued, it
    /// returns false and the current load uses the original; the cached copy serves later loads.
    /// </summary>
    public bool TryGetCachedPathOrQueue(Stream stream, [NotNullWhen(true)] out string? cachedPath)
    {
        cachedPath = string.Empty;

        if (!BundleHelper.HasSupportedUnityFsHeader(stream))
        {
            return false;
        }

        string originalHash = HashingHelper.ComputeHash(stream);
        return TryUseKnownHash(stream, originalHash, out cachedPath);
    }

    public bool TryGetCachedPathOrQueue(byte[] binary, [NotNullWhen(true)] out string? cachedPath)
    {
        // A MemoryStream is never a FileStream, so byte-array bundles are always copied to a temp
        // file before being queued.
        using var stream = new MemoryStream(binary, writable: false);
        return TryGetCachedPathOrQueue(stream, out cachedPath);
    }

    private bool TryUseKnownHash(Stream stream, string originalHash, [NotNullWhen(true)] out string? cachedPath)
    {
        cachedPath = string.Empty;

        CacheLookupResult lookupResult = TryResolveExistingCache(originalHash, out string? knownCachedPath);
        if (lookupResult == CacheLookupResult.Cached)
        {
            cachedPath = knownCachedPath!;
            return true;
        }

        if (lookupResult == CacheLookupResult.Skip)
        {
            return false;
        }

        // The hash is reserved before any work is done. If another thread already holds it, this
        // load simply goes ahead with the original.
        lock (m_QueueLock)
        {
            if (!m_InFlightHashes.Add(originalHash))
            {
                return false;
            }
        }

        string? temporaryPath = null;
        bool bundleWasQueued = false;
        try
        {
            // The lookup is repeated after reserving the hash. A worker may have saved the cache
            // and released the hash between the first lookup and the reservation, and without this
            // the bundle would be queued again.
            lookupResult = TryResolveExistingCache(originalHash, out knownCachedPath);
            if (lookupResult == CacheLookupResult.Cached)
            {
                cachedPath = knownCachedPath!;
                return true;
            }

            if (lookupResult == CacheLookupResult.Skip)
            {
                return false;
            }

            if (!DriveHelper.HasDriveSpaceOnPath(m_CachePath, m_MinimumFreeDiskSpaceGb))
            {
                RuntimeHooks.Logger.LogWarning($"Skipping cache creation because free space is below {m_MinimumFreeDiskSpaceGb} GB.");
                return false;
            }

            PendingBundle pendingBundle;
            // A file source is queued by its path and left in place. Other streams are copied so
            // the worker has a file that stays readable after the caller's stream is gone.
            if (stream is FileStream sourceFileStream)
            {
                pendingBundle = new PendingBundle(sourceFileStream.Name, originalHash, deleteSourceAfterCaching: false);
            }
            else
            {
                temporaryPath = Path.Combine(m_TempPath, $"{Guid.NewGuid():N}.assetbundle");
                using var temporaryStream = new FileStream(
                    temporaryPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    1024 * 1024,
                    FileOptions.SequentialScan);

                // The header check and hashing have read the stream, so it is rewound before
                // copying.
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(temporaryStream, 1024 * 1024);
                pendingBundle = new PendingBundle(temporaryPath, originalHash, deleteSourceAfterCaching: true);
            }

            // The worker owns the queued file and waits until it is readable.
            EnqueueReservedBundle(pendingBundle);
            bundleWasQueued = true;
            return false;
        }
        finally
        {
            if (!bundleWasQueued)
            {
                lock (m_QueueLock)
                {
                    m_InFlightHashes.Remove(originalHash);
                }

                if (temporaryPath is not null)
                {
                    FileHelper.TryDeleteFile(temporaryPath, out _);
                }
            }
        }
    }

    private CacheLookupResult TryResolveExistingCache(string originalHash, out string? cachedPath)
    {
        cachedPath = null;
        // No metadata entry means Miss. A skip entry means the bundle was found not to benefit
        // from recompression.
        if (!m_MetadataStore.TryGetAndTouch(originalHash, out bool skip))
        {
            return CacheLookupResult.Miss;
        }

        if (skip)
        {
            return CacheLookupResult.Skip;
        }

        string outputFile = $"{originalHash}.assetbundle";
        string outputPath = Path.Combine(m_CachePath, outputFile);

        if (!File.Exists(outputPath))
        {
            RuntimeHooks.Logger.LogWarning($"Cached bundle is missing: \"{outputPath}\"");
            // Stale metadata is removed so the caller treats this as a miss and queues a new copy.
            m_MetadataStore.Delete(originalHash);
            return CacheLookupResult.Miss;
        }

        bool isValidBundle;
        using (var cachedStream = new FileStream(outputPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            isValidBundle = BundleHelper.HasSupportedUnityFsHeader(cachedStream);
        }

        if (!isValidBundle)
        {
            RuntimeHooks.Logger.LogWarning($"Cached bundle is invalid: \"{outputPath}\"");
            m_MetadataStore.Delete(originalHash);
            FileHelper.TryDeleteFile(outputPath, out _);
            return CacheLookupResult.Miss;
        }

        RuntimeHooks.Logger.LogDebug($"Using cached asset bundle \"{outputFile}\" for hash \"{originalHash}\".");
        cachedPath = outputPath;
        return CacheLookupResult.Cached;
    }

    /// <summary>
    /// Only one worker is scheduled at a time; later bundles join the queue it is already draining.
    /// </summary>
    private void EnqueueReservedBundle(PendingBundle bundle)
    {
        RuntimeHooks.Logger.LogInfo($"Queueing asset bundle cache creation for \"{Path.GetFileName(bundle.SourcePath)}\" (hash \"{bundle.OriginalHash}\").");

        lock (m_QueueLock)
        {
            m_PendingBundles.Enqueue(bundle);

            if (m_IsProcessingQueue)
            {
                return;
            }

            m_IsProcessingQueue = true;

            try
            {
                AsyncHelper.Schedule(ProcessQueueAsync);
            }
            catch
            {
                m_IsProcessingQueue = false;
                m_PendingBundles.Dequeue();
                throw;
            }
        }
    }

    private async Task ProcessQueueAsync()
    {
        while (true)
        {
            PendingBundle bundle;
            lock (m_QueueLock)
            {
                // The flag is cleared under the same lock as the empty check, so a concurrent
                // enqueue either sees the flag set and its bundle is dequeued here, or it
                // schedules a new worker.
                if (m_PendingBundles.Count == 0)
                {
                    m_IsProcessingQueue = false;
                    break;
                }

                bundle = m_PendingBundles.Dequeue();
            }

            await CacheBundleAsync(bundle);
        }
    }

    private async Task CacheBundleAsync(PendingBundle bundle)
    {
        string outputFileName = $"{bundle.OriginalHash}.assetbundle";
        string outputPath = Path.Combine(m_CachePath, outputFileName);

        try
        {
            await FileHelper.WaitUntilReadableAsync(bundle.SourcePath, 5);

            // With identical paths, the delete below would destroy the source before recompression
            // could read it.
            if (AreSamePath(bundle.SourcePath, outputPath))
            {
                RuntimeHooks.Logger.LogWarning($"Skipping cache creation because source and output paths are identical: \"{outputPath}\"");
                return;
            }

            if (!DriveHelper.HasDriveSpaceOnPath(m_CachePath, m_MinimumFreeDiskSpaceGb))
            {
                RuntimeHooks.Logger.LogWarning($"Skipping cache creation because free space is below {m_MinimumFreeDiskSpaceGb} GB.");
                return;
            }

            // A stale or partial output from earlier is removed so the existence check after
            // recompression reflects only this run.
            FileHelper.TryDeleteFile(outputPath, out _);

            // Unity's recompression API is started from the main thread; the result fields are
            // read there as well, before switching back.
            await AsyncHelper.SwitchToMainThread();
            var recompressOperation = AssetBundle.RecompressAssetBundleAsync(
                bundle.SourcePath,
                outputPath,
                BuildCompression.LZ4Runtime,
                0,
                ThreadPriority.Normal);
            await AsyncOperationHelper.WaitCompletionAsync(recompressOperation);

            AssetBundleLoadResult result = recompressOperation.result;
            bool success = recompressOperation.success;
            string details = recompressOperation.humanReadableResult;
            // The main thread is released before hashing the output file, which can be slow for
            // large bundles.
            await AsyncHelper.SwitchToThreadPool();

            if (!success || result != AssetBundleLoadResult.Success || !File.Exists(outputPath))
            {
                RuntimeHooks.Logger.LogWarning($"Failed to cache asset bundle \"{bundle.SourcePath}\". Result: {result}, {details}");
                FileHelper.TryDeleteFile(outputPath, out _);
                return;
            }

            // An output whose hash matches the source is byte-for-byte identical, so caching it
            // gains nothing; marking it skipped stops future loads from queueing it again.
            if (string.Equals(HashingHelper.ComputeHash(outputPath), bundle.OriginalHash, StringComparison.OrdinalIgnoreCase))
            {
                RuntimeHooks.Logger.LogInfo($"Asset bundle \"{Path.GetFileName(bundle.SourcePath)}\" (hash \"{bundle.OriginalHash}\") did not benefit from recompression. Marking it to skip future caching.");
                m_MetadataStore.SaveSkipped(bundle.OriginalHash);
                FileHelper.TryDeleteFile(outputPath, out _);
                return;
            }

            // Metadata is written only after the output file is complete, so a lookup never finds
            // a cached entry before its file exists.
            m_MetadataStore.SaveCached(bundle.OriginalHash);

            RuntimeHooks.Logger.LogInfo($"Cached asset bundle \"{Path.GetFileName(bundle.SourcePath)}\" (hash \"{bundle.OriginalHash}\") as \"{outputFileName}\".");
        }
        catch (Exception e)
        {
            RuntimeHooks.Logger.LogError($"Failed to cache asset bundle \"{bundle.SourcePath}\".{Environment.NewLine}{e}");
            FileHelper.TryDeleteFile(outputPath, out _);
        }
        finally
        {
            // The hash is released only after the metadata is saved, which the second lookup in
            // TryUseKnownHash relies on.
            lock (m_QueueLock)
            {
                m_InFlightHashes.Remove(bundle.OriginalHash);
            }

            if (bundle.DeleteSourceAfterCaching)
            {
                // Only temp copies made from streams or byte arrays are deleted; the game's own
                // bundle files are never touched.
                FileHelper.TryDeleteFile(bundle.SourcePath, out _);
            }
        }
    }

    private void DeleteTemporaryFiles()
    {
        foreach (string temporaryFile in Directory.EnumerateFiles(m_TempPath, "*.assetbundle", SearchOption.TopDirectoryOnly))
        {
            FileHelper.TryDeleteFile(temporaryFile, out _);
        }
    }

    private static bool AreSamePath(string firstPath, string secondPath)
    {
        // Paths are compared case-insensitively on Windows (backslash separator) and macOS, and
        // case-sensitively elsewhere.
        StringComparison comparison = Path.DirectorySeparatorChar == '\\' || RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return string.Equals(Path.GetFullPath(firstPath), Path.GetFullPath(secondPath), comparison);
    }

    /// <summary>
    /// Miss leads to queueing, Cached returns the cached path, and Skip makes the load use the
    /// original with no caching.
    /// </summary>
    internal enum CacheLookupResult
    {
        Miss,
        Cached,
        Skip
    }

    /// <summary>
    /// The worker owns this item: it releases OriginalHash from the in-flight set and, when
    /// DeleteSourceAfterCaching is set, deletes SourcePath.
    /// </summary>
    private readonly struct PendingBundle(string sourcePath, string originalHash, bool deleteSourceAfterCaching)
    {
        public string SourcePath { get; } = sourcePath;

        public string OriginalHash { get; } = originalHash;

        public bool DeleteSourceAfterCaching { get; } = deleteSourceAfterCaching;
    }
}
