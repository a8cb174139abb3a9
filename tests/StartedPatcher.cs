/*
 * Starts the patcher once for the test process, as the example host does: the game folder is a
 * new working directory, Unity's main-thread context is current, and BepInEx's preloader and
 * chainloader run. Harmony's patches are process-wide, so every in-process load test shares it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace FastAssetBundleLoader.Tests;

public sealed class StartedPatcher
{
    public StartedPatcher()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(TempPath);
        File.WriteAllText(StaleTempCopy, "left by an earlier run");
        // The machine's disk may hold less than the default 10 GB free.
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllText(ConfigPath, "[AssetBundleCache]\nMinimumFreeDiskSpaceGb = 0\n");

        SynchronizationContext? testContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(MainThread);
        Assert.Empty(FastAssetBundleLoaderPatcher.TargetDLLs);
        FastAssetBundleLoaderPatcher.Finish();
        Chainloader.Initialize();
        Chainloader.Initialize();
        SynchronizationContext.SetSynchronizationContext(testContext);
    }

    public MainThreadContext MainThread { get; } = new();

    public string ConfigPath => Path.Combine(Paths.ConfigPath, "FastAssetBundleLoader.cfg");

    public string CachePath => Path.Combine(Paths.CachePath, "FastAssetBundleLoader");

    public string TempPath => Path.Combine(CachePath, "temp");

    public string StaleTempCopy => Path.Combine(TempPath, "stale.assetbundle");

    public string CachedCopy(byte[] bundle) => Path.Combine(CachePath, $"{Bundles.Hash(bundle)}.assetbundle");

    public bool IsRecorded(byte[] bundle, string state)
    {
        string metadataPath = Path.Combine(CachePath, "metadata.tsv");
        return File.Exists(metadataPath) && File.ReadAllText(metadataPath).Contains($"{Bundles.Hash(bundle)}\t{state}\t");
    }

    /// <summary>
    /// Runs frames, as the game would, until the condition holds or the time is up.
    /// </summary>
    public bool RunFramesUntil(Func<bool> condition, int milliseconds = 10000)
    {
        for (Stopwatch frames = Stopwatch.StartNew(); frames.ElapsedMilliseconds < milliseconds; Thread.Sleep(10))
        {
            MainThread.RunFrame();
            if (condition())
            {
                return true;
            }
        }

        return false;
    }
}
