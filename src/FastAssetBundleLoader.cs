/*
 * Redirects Unity asset bundle loads to recompressed copies kept in a shared disk cache. Harmony
 * applies the attribute patches when the patcher finishes, which adds a postfix to the BepInEx
 * chainloader's initialization. That postfix reads the settings, takes an exclusive lock on the
 * cache folder, builds the cache manager and then installs prefixes on the file, stream and memory
 * load methods. Each prefix hands the bundle's path, stream or bytes to the cache manager. If a
 * cached copy is ready, the load uses it; otherwise the original load runs unchanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FastAssetBundleLoader.Configuration;
using FastAssetBundleLoader.Helpers;
using FastAssetBundleLoader.Managers;
using HarmonyLib;
using Mono.Cecil;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;

namespace FastAssetBundleLoader
{
    /// <summary>
    /// BepInEx patcher that can be placed in BepInEx/patchers/.
    /// </summary>
    public static class FastAssetBundleLoaderPatcher
    {
        public static IEnumerable<string> TargetDLLs { get; } = Array.Empty<string>();

        /// <summary>
        /// One Harmony instance is shared by the attribute patches applied in Finish and the manual
        /// patches in InstallAssetBundleHooks.
        /// </summary>
        internal static Harmony Harmony { get; } = new("FastAssetBundleLoader");

        public static void Finish()
        {
            // Defer injecting our runtime code until the BepInEx chainloader has initialized.
            Harmony.PatchAll(typeof(FastAssetBundleLoaderPatcher).Assembly);
        }

        public static void Patch(AssemblyDefinition assembly)
        {
            // No assemblies need to be patched before the game starts.
        }
    }

    [HarmonyPatch]
    internal static class RuntimeHooks
    {
        /// <summary>
        /// Set to 1 atomically by the first call, so a repeated Initialize postfix does nothing.
        /// </summary>
        private static int s_InitializationStarted;
        /// <summary>
        /// Per thread, because only the thread that is loading a cached bundle must bypass the file
        /// prefix; loads on other threads are still redirected.
        /// </summary>
        [ThreadStatic]
        private static bool s_IsLoadingCachedBundle;
        /// <summary>
        /// Held for the life of the process so the exclusive handle on the lock file stays open; it
        /// is never disposed.
        /// </summary>
        private static FileStream? s_CacheLock;

        /// <summary>
        /// Set before the hooks are installed, so every prefix can use it with the null-forgiving
        /// operator.
        /// </summary>
        internal static AssetBundleCacheManager? CacheManager { get; private set; }

        internal static ManualLogSource Logger { get; private set; } = null!;

        [HarmonyPatch(typeof(Chainloader), nameof(Chainloader.Initialize))]
        [HarmonyPostfix]
        private static void ChainloaderInitialized()
        {
            if (Interlocked.Exchange(ref s_InitializationStarted, 1) != 0)
            {
                return;
            }

            try
            {
                Logger = BepInEx.Logging.Logger.CreateLogSource("FastAssetBundleLoader");
                PatcherSettings.Initialize();

                if (!PatcherSettings.AssetBundleCacheEnabled)
                {
                    Logger.LogInfo("Asset bundle cache is disabled via config.");
                    return;
                }

                // Set up before any bundle can be queued, because the cache worker later switches
                // back to the main thread through this helper.
                AsyncHelper.InitializeMainThreadContext();

                string cachePath = PatcherSettings.CachePath;
                Directory.CreateDirectory(cachePath);
                // With no lock, setup stops before the hooks are installed, so the game loads only
                // original bundles.
                s_CacheLock = TryAcquireCacheLock(cachePath);
                if (s_CacheLock is null)
                {
                    return;
                }

                var metadataStore = new MetadataStore(Path.Combine(cachePath, "metadata.tsv"), cachePath, PatcherSettings.CacheRetentionDays);
                CacheManager = new AssetBundleCacheManager(cachePath, metadataStore, PatcherSettings.MinimumFreeDiskSpaceGb);
                // Must come after CacheManager is assigned, because the prefixes dereference it
                // without checking.
                InstallAssetBundleHooks();

                Logger.LogInfo($"Shared asset bundle cache ready at \"{cachePath}\".");
            }
            catch (Exception e)
            {
                try
                {
                    // Logger may still be unset if creating the log source itself threw.
                    Logger?.LogError($"Failed to initialize asset bundle cache.{Environment.NewLine}{e}");
                }
                catch
                {
                    // Never let a logging failure reach BepInEx during startup.
                }
            }
        }

        /// <summary>
        /// FileShare.None lets only one process hold the lock file, so two game instances never
        /// write to one cache at the same time. Any other process trying to open it gets an
        /// IOException, and this returns null.
        /// </summary>
        private static FileStream? TryAcquireCacheLock(string cachePath)
        {
            string lockPath = Path.Combine(cachePath, ".cache.lock");

            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException e)
            {
                Logger.LogWarning($"Shared cache is busy or unavailable at \"{cachePath}\". This instance will load original bundles without caching. {e.Message}");
                return null;
            }
        }

        private static void InstallAssetBundleHooks()
        {
            MethodInfo streamPatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromStream));
            MethodInfo streamAsyncPatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromStreamAsync));
            MethodInfo memoryPatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromMemory));
            MethodInfo memoryAsyncPatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromMemoryAsync));
            MethodInfo filePatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromFile));
            MethodInfo fileWithOffsetPatch = AccessTools.Method(typeof(RuntimeHooks), nameof(RedirectLoadFromFileWithOffset));
            HarmonyMethod fileHarmonyPatch = new(filePatch);
            HarmonyMethod fileWithOffsetHarmonyPatch = new(fileWithOffsetPatch);
            Type assetBundleType = typeof(AssetBundle);

            // Every overload of LoadFromFile and LoadFromFileAsync is patched, for example
            // LoadFromFile(path, crc). Only the three-argument form with an offset uses the
            // offset-aware prefix.
            foreach (string methodName in new[] { nameof(AssetBundle.LoadFromFile), nameof(AssetBundle.LoadFromFileAsync) })
            {
                FastAssetBundleLoaderPatcher.Harmony.Patch(
                    AccessTools.Method(assetBundleType, methodName, new[] { typeof(string) }),
                    prefix: fileHarmonyPatch);
                FastAssetBundleLoaderPatcher.Harmony.Patch(
                    AccessTools.Method(assetBundleType, methodName, new[] { typeof(string), typeof(uint) }),
                    prefix: fileHarmonyPatch);
                FastAssetBundleLoaderPatcher.Harmony.Patch(
                    AccessTools.Method(assetBundleType, methodName, new[] { typeof(string), typeof(uint), typeof(ulong) }),
                    prefix: fileWithOffsetHarmonyPatch);
            }

            // The stream and memory entry points are patched through their internal methods,
            // looked up by name, so all public overloads pass through these prefixes.
            FastAssetBundleLoaderPatcher.Harmony.Patch(
                prefix: new HarmonyMethod(streamPatch),
                original: AccessTools.Method(assetBundleType, "LoadFromStreamInternal"));
            FastAssetBundleLoaderPatcher.Harmony.Patch(
                prefix: new HarmonyMethod(streamAsyncPatch),
                original: AccessTools.Method(assetBundleType, "LoadFromStreamAsyncInternal"));
            FastAssetBundleLoaderPatcher.Harmony.Patch(
                prefix: new HarmonyMethod(memoryPatch),
                original: AccessTools.Method(assetBundleType, "LoadFromMemory_Internal"));
            FastAssetBundleLoaderPatcher.Harmony.Patch(
                prefix: new HarmonyMethod(memoryAsyncPatch),
                original: AccessTools.Method(assetBundleType, "LoadFromMemoryAsync_Internal"));
        }

        /// <summary>
        /// A nonzero offset means the bundle starts partway into the file, and a cached copy has a
        /// different layout, so only offset 0 is redirected.
        /// </summary>
        private static void RedirectLoadFromFileWithOffset(ref string path, ulong offset, bool __runOriginal)
        {
            if (offset != 0)
            {
                return;
            }

            RedirectLoadFromFile(ref path, __runOriginal);
        }

        /// <summary>
        /// Unlike the stream and memory prefixes, this one never skips the original. It rewrites
        /// path by ref, so Unity's own load opens the cached file instead.
        /// </summary>
        private static void RedirectLoadFromFile(ref string path, bool __runOriginal)
        {
            // __runOriginal is false when an earlier prefix has already skipped the original. The
            // flag check stops LoadCachedBundle's own LoadFromFile call from being hashed and
            // queued again.
            if (!__runOriginal || s_IsLoadingCachedBundle || string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            try
            {
                // The file is opened only to hash it; it is disposed before the original method
                // runs, whether or not the path changed.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    1024 * 1024,
                    FileOptions.SequentialScan);

                if (TryResolveCachedPath(stream, out string? cachedPath))
                {
                    path = cachedPath;
                }
            }
            catch (Exception e)
            {
                // Any failure while inspecting leaves path unchanged, so the original bundle still
                // loads.
                Logger.LogError($"Failed to inspect asset bundle \"{path}\".{Environment.NewLine}{e}");
            }
        }

        /// <summary>
        /// Returning false skips Unity's original method and keeps __result. Returning true lets
        /// the original load run on the untouched stream.
        /// </summary>
        private static bool RedirectLoadFromStream(Stream stream, uint crc, bool __runOriginal, ref AssetBundle __result)
        {
            if (!__runOriginal)
            {
                // Returning false keeps the skip that an earlier prefix already chose.
                return false;
            }

            // CRC checking cannot be preserved by replacing the input stream.
            if (crc != 0)
            {
                return true;
            }

            if (TryResolveCachedPath(stream, out string? cachedPath))
            {
                // If the cached file fails to load, the original method still runs as a fallback.
                AssetBundle? cachedBundle = LoadCachedBundle(cachedPath);
                if (cachedBundle is not null)
                {
                    __result = cachedBundle;
                    return false;
                }
            }

            return true;
        }

        private static bool RedirectLoadFromStreamAsync(Stream stream, uint crc, bool __runOriginal, ref AssetBundleCreateRequest __result)
        {
            if (!__runOriginal)
            {
                return false;
            }

            // CRC checking cannot be preserved by replacing the input stream.
            if (crc != 0)
            {
                return true;
            }

            if (TryResolveCachedPath(stream, out string? cachedPath))
            {
                AssetBundleCreateRequest? cachedRequest = LoadCachedBundleAsync(cachedPath);
                if (cachedRequest is not null)
                {
                    __result = cachedRequest;
                    return false;
                }
            }

            return true;
        }

        private static bool RedirectLoadFromMemory(byte[] binary, uint crc, bool __runOriginal, ref AssetBundle __result)
        {
            if (!__runOriginal)
            {
                return false;
            }

            // CRC checking cannot be preserved by replacing the input stream.
            if (crc != 0)
            {
                return true;
            }

            if (TryResolveCachedPath(binary, out string? cachedPath))
            {
                AssetBundle? cachedBundle = LoadCachedBundle(cachedPath);
                if (cachedBundle is not null)
                {
                    __result = cachedBundle;
                    return false;
                }
            }

            return true;
        }

        private static bool RedirectLoadFromMemoryAsync(byte[] binary, uint crc, bool __runOriginal, ref AssetBundleCreateRequest __result)
        {
            if (!__runOriginal)
            {
                return false;
            }

            // CRC checking cannot be preserved by replacing the input stream.
            if (crc != 0)
            {
                return true;
            }

            if (TryResolveCachedPath(binary, out string? cachedPath))
            {
                AssetBundleCreateRequest? cachedRequest = LoadCachedBundleAsync(cachedPath);
                if (cachedRequest is not null)
                {
                    __result = cachedRequest;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The flag is cleared in finally, so an exception cannot leave this thread permanently
        /// skipping redirection.
        /// </summary>
        private static AssetBundle? LoadCachedBundle(string cachedPath)
        {
            try
            {
                s_IsLoadingCachedBundle = true;
                AssetBundle? assetBundle;
                try
                {
                    assetBundle = AssetBundle.LoadFromFile(cachedPath);
                }
                finally
                {
                    s_IsLoadingCachedBundle = false;
                }

                // Unity overloads == for engine objects. This turns a destroyed or invalid bundle
                // into a real null, so the callers' `is not null` check works.
                return assetBundle != null ? assetBundle : null;
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to load cached asset bundle \"{cachedPath}\".{Environment.NewLine}{e}");
                return null;
            }
        }

        private static AssetBundleCreateRequest? LoadCachedBundleAsync(string cachedPath)
        {
            try
            {
                s_IsLoadingCachedBundle = true;
                try
                {
                    // The flag only covers the synchronous start of the request. Unity calls the
                    // file prefix from inside LoadFromFileAsync, and the finished load goes on
                    // after the flag has been cleared.
                    return AssetBundle.LoadFromFileAsync(cachedPath);
                }
                finally
                {
                    s_IsLoadingCachedBundle = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to load cached asset bundle \"{cachedPath}\" asynchronously.{Environment.NewLine}{e}");
                return null;
            }
        }

        /// <summary>
        /// Only seekable streams at position 0 are used, because the cache manager reads the whole
        /// stream and the position has to be put back. For example, a stream at position 0 is
        /// hashed, rewound to 0, and then either replaced or read by Unity from the start.
        /// </summary>
        private static bool TryResolveCachedPath(Stream stream, [NotNullWhen(true)] out string? cachedPath)
        {
            cachedPath = string.Empty;

            long originalPosition;
            try
            {
                if (!stream.CanSeek)
                {
                    return false;
                }

                originalPosition = stream.Position;
                if (originalPosition != 0)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to inspect asset bundle stream position.{Environment.NewLine}{e}");
                return false;
            }

            bool result;
            try
            {
                result = CacheManager!.TryGetCachedPathOrQueue(stream, out cachedPath);
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to process asset bundle stream.{Environment.NewLine}{e}");
                result = false;
            }

            try
            {
                // Restoring the position matters most when result is false, because Unity's
                // original method will then read this same stream.
                stream.Position = originalPosition;
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to restore asset bundle stream position.{Environment.NewLine}{e}");
                return result;
            }

            return result;
        }

        /// <summary>
        /// Byte arrays have no position to restore; the cache manager wraps them in its own stream.
        /// </summary>
        private static bool TryResolveCachedPath(byte[] binary, [NotNullWhen(true)] out string? cachedPath)
        {
            cachedPath = string.Empty;
            try
            {
                return CacheManager!.TryGetCachedPathOrQueue(binary, out cachedPath);
            }
            catch (Exception e)
            {
                Logger.LogError($"Failed to process asset bundle bytes.{Environment.NewLine}{e}");
                return false;
            }
        }
    }
}
