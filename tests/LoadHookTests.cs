/*
 * The patcher's start, its load hooks and the cache worker behind them, run in-process through
 * the stand-ins' AssetBundle as a game calls it. Each test uses bundles of its own content.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using FastAssetBundleLoader.Managers;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FastAssetBundleLoader.Tests;

/// <summary>
/// IClassFixture gives all tests of the class one started patcher, so they share its cache and
/// metadata.
/// </summary>
public sealed class LoadHookTests(StartedPatcher patcher) : IClassFixture<StartedPatcher>
{
    [Fact]
    public void StartWritesTheSettingsTakesTheLockCleansTempAndHooksOnce()
    {
        string config = File.ReadAllText(patcher.ConfigPath);
        // Each entry is matched as a substring of the written file. "True" is capitalised because
        // the bool is written with Convert.ToString.
        foreach (string entry in new[] { "Enabled = True", $"CachePath = {patcher.CachePath}", "RetentionDays = 30", "MinimumFreeDiskSpaceGb = 0" })
        {
            Assert.Contains(entry, config);
        }

        // The open fails with IOException while the started patcher keeps its handle on the lock.
        Assert.Throws<IOException>(() => new FileStream(Path.Combine(patcher.CachePath, ".cache.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None));
        Assert.False(File.Exists(patcher.StaleTempCopy));
        // Assert.Single fails on zero prefixes and on two, so it catches both a missing hook and a
        // doubled one.
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(AssetBundle), nameof(AssetBundle.LoadFromFile), [typeof(string)])).Prefixes);
    }

    [Theory]
    [InlineData("file", null)]
    [InlineData("file-async", null)]
    [InlineData("stream", "stream")]
    [InlineData("stream-async", "stream")]
    [InlineData("memory", "memory")]
    [InlineData("memory-async", "memory")]
    public void TheFirstLoadIsTheOriginalAndLaterLoadsOpenTheCachedCopy(string loadWay, string? original)
    {
        // The content is the load way's name, so each case hashes differently and starts uncached.
        byte[] bundle = Bundles.Make(loadWay);
        string path = WriteBundle(bundle);

        // Stream and memory loads are named by their source, and file loads by their path. Either
        // way the first load reads the original.
        Assert.Equal(original ?? path, Load(loadWay, path));
        // The wait lasts until the metadata says cached and no temp file is left, so the second
        // load does not race the worker.
        Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "cached") && !Directory.EnumerateFiles(patcher.TempPath).Any()));
        // A name equal to the cached copy's path shows the load was answered from that file.
        Assert.Equal(patcher.CachedCopy(bundle), Load(loadWay, path));
    }

    [Fact]
    public void FileLoadsAtAnOffsetOrOfOtherDataAreLeftAlone()
    {
        // The bundle holds a whole second bundle, which a load at its offset reads.
        byte[] inner = Bundles.Make("inner");
        // Three spaces of padding follow "outer", and the inner bundle starts at bundle.Length -
        // inner.Length.
        byte[] bundle = Bundles.Make("outer" + new string(' ', 3)).Concat(inner).ToArray();
        string path = WriteBundle(bundle);
        Assert.Equal(path, AssetBundle.LoadFromFile(path, 0)!.name);
        Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "cached")));
        // A load at offset 0 is replaced with the cached copy.
        Assert.Equal(patcher.CachedCopy(bundle), AssetBundle.LoadFromFile(path, 0, 0)!.name);
        // A load at the inner bundle's offset keeps the original path.
        Assert.Equal(path, AssetBundle.LoadFromFileAsync(path, 0, (ulong)(bundle.Length - inner.Length)).assetBundle!.name);

        // Format version 9 is above the header check's maximum of 8, so this bundle is never
        // queued.
        byte[] unsupported = Bundles.Make("version 9", formatVersion: 9);
        string unsupportedPath = WriteBundle(unsupported);
        Assert.Equal(unsupportedPath, AssetBundle.LoadFromFile(unsupportedPath)!.name);
        // False here means the condition never held within the shorter wait.
        Assert.False(patcher.RunFramesUntil(() => patcher.IsRecorded(unsupported, "cached"), 300));
        // The prefix cannot open a missing file: it logs that, and Unity's own load runs.
        Assert.Null(AssetBundle.LoadFromFile(Path.Combine(patcher.CachePath, "missing.bundle")));
    }

    [Fact]
    public void StreamAndMemoryLoadsAreReplacedOnlyWhenTheirDataCanBe()
    {
        byte[] bundle = Bundles.Make("stream and memory");
        Assert.Equal("stream", AssetBundle.LoadFromStream(new MemoryStream(bundle))!.name);
        Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "cached") && !Directory.EnumerateFiles(patcher.TempPath).Any()));

        var stream = new MemoryStream(bundle);
        Assert.Equal(patcher.CachedCopy(bundle), AssetBundle.LoadFromStream(stream)!.name);
        // The replaced load leaves the caller's stream at position 0.
        Assert.Equal(0, stream.Position);
        // Opening the cached copy is not itself taken for a bundle to cache.
        Assert.False(patcher.RunFramesUntil(() => patcher.IsRecorded(File.ReadAllBytes(patcher.CachedCopy(bundle)), "skipped"), 300));
        // A non-zero crc keeps each of these loads on Unity's own read.
        Assert.Equal("stream", AssetBundle.LoadFromStream(new MemoryStream(bundle), 1)!.name);
        Assert.Equal("stream", AssetBundle.LoadFromStreamAsync(new MemoryStream(bundle), 1).assetBundle!.name);
        // Unity's own load reads from the position it is given, where there is no bundle.
        Assert.Null(AssetBundle.LoadFromStream(new MemoryStream(bundle) { Position = 1 }));
        Assert.Equal("memory", AssetBundle.LoadFromMemory(bundle, 1)!.name);
        Assert.Equal("memory", AssetBundle.LoadFromMemoryAsync(bundle, 1).assetBundle!.name);

        // A pipe cannot seek, so its header cannot be checked and rewound. The load stays with
        // Unity's own read, which still finds the bundle.
        using var pipe = new AnonymousPipeServerStream(PipeDirection.In);
        // Disposing the writer before the load ends the pipe's data, so the read cannot wait for
        // more.
        using (var writer = new AnonymousPipeClientStream(PipeDirection.Out, pipe.ClientSafePipeHandle))
        {
            writer.Write(bundle);
        }

        Assert.Equal("stream", AssetBundle.LoadFromStream(pipe)!.name);
    }

    [Fact]
    public void ABundleThatRecompressionLeavesUnchangedIsSkippedForGood()
    {
        byte[] bundle = Bundles.Make("already LZ4", Bundles.Lz4);
        string path = WriteBundle(bundle);
        Assert.Equal(path, AssetBundle.LoadFromFile(path)!.name);
        Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "skipped")));

        Assert.Equal(path, AssetBundle.LoadFromFile(path)!.name);
        // A later load of a skipped bundle writes no cached copy.
        Assert.False(patcher.RunFramesUntil(() => File.Exists(patcher.CachedCopy(bundle)), 300));
        Assert.True(patcher.IsRecorded(bundle, "skipped"));
    }

    [Fact]
    public void AMissingOrInvalidCachedCopyIsDroppedAndTheBundleQueuedAgain()
    {
        byte[] bundle = Bundles.Make("lost copy");
        string path = WriteBundle(bundle);
        AssetBundle.LoadFromFile(path);
        Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "cached")));

        // Two spoilings are tried: deleting the copy, and overwriting it with text that fails the
        // header check. After each one the load falls back to the original, and the bundle is
        // cached and used again.
        foreach (Action<string> spoil in new Action<string>[] { File.Delete, copy => File.WriteAllText(copy, "not a bundle") })
        {
            spoil(patcher.CachedCopy(bundle));
            Assert.Equal(path, AssetBundle.LoadFromFile(path)!.name);
            Assert.True(patcher.RunFramesUntil(() => patcher.IsRecorded(bundle, "cached")));
            Assert.Equal(patcher.CachedCopy(bundle), AssetBundle.LoadFromFile(path)!.name);
        }
    }

    [Fact]
    public void BelowTheMinimumFreeSpaceNothingIsQueuedOrWritten()
    {
        string cachePath = Directory.CreateTempSubdirectory().FullName;
        // int.MaxValue GB is 2147483647 × 1073741824 ≈ 2.3e18 bytes. That fits in a long, because
        // DriveHelper multiplies with 1024L, and no drive has that much free.
        var manager = new AssetBundleCacheManager(cachePath, new MetadataStore(Path.Combine(cachePath, "metadata.tsv"), cachePath, 30), int.MaxValue);

        Assert.False(manager.TryGetCachedPathOrQueue(Bundles.Make("no room"), out _));
        // A fresh folder stays empty. No lock, temp copy or metadata file is written.
        Assert.Empty(Directory.EnumerateFiles(cachePath, "*", SearchOption.AllDirectories));
    }

    private static string WriteBundle(byte[] bundle)
    {
        // Each bundle gets its own temp folder, so the same file name never collides between
        // tests.
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "game.bundle");
        File.WriteAllBytes(path, bundle);
        return path;
    }

    private static string? Load(string loadWay, string path)
    {
        // A stream is opened for every load way, and the stream loads read from it before it is
        // disposed.
        using var stream = File.OpenRead(path);
        return (loadWay switch
        {
            "file" => AssetBundle.LoadFromFile(path),
            "file-async" => AssetBundle.LoadFromFileAsync(path).assetBundle,
            "stream" => AssetBundle.LoadFromStream(stream),
            "stream-async" => AssetBundle.LoadFromStreamAsync(stream).assetBundle,
            "memory" => AssetBundle.LoadFromMemory(File.ReadAllBytes(path)),
            _ => AssetBundle.LoadFromMemoryAsync(File.ReadAllBytes(path)).assetBundle,
        })?.name;
    }
}
