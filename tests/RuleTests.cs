/*
 * The rules that the cache's jobs rest on: which data counts as a bundle to cache, that a stream
 * and a file of the same bytes get one hash, and what the metadata file keeps across starts.
 */
using System;
using System.IO;
using FastAssetBundleLoader.Helpers;
using FastAssetBundleLoader.Managers;
using Xunit;

namespace FastAssetBundleLoader.Tests;

/// <summary>
/// Each test gets its own instance, so xUnit gives every test a fresh temporary folder for the
/// metadata file and cached copies.
/// </summary>
public sealed class RuleTests
{
    private readonly string m_Folder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void OnlyUnityFsHeadersOfReadableVersionsAreSupportedAndThePositionIsKept()
    {
        foreach (byte version in new byte[] { 6, 7, 8 })
        {
            Assert.True(BundleHelper.HasSupportedUnityFsHeader(new MemoryStream(Bundles.Make("a", formatVersion: version))));
        }

        byte[] bundle = Bundles.Make("a");
        // The rejected inputs are versions 5 and 9 just outside the accepted range, an 11-byte
        // truncated header, an empty stream, and a different signature.
        foreach (byte[] data in new[] { Bundles.Make("a", formatVersion: 5), Bundles.Make("a", formatVersion: 9), bundle[..11], [], "UnityWeb\0\0\0\0\x07"u8.ToArray() })
        {
            Assert.False(BundleHelper.HasSupportedUnityFsHeader(new MemoryStream(data)));
        }

        // Starting at position 5 still passes, so the check reads the header from the stream's
        // start and then puts the position back to 5.
        var stream = new MemoryStream(bundle) { Position = 5 };
        Assert.True(BundleHelper.HasSupportedUnityFsHeader(stream));
        Assert.Equal(5, stream.Position);
    }

    [Fact]
    public void AStreamAndAFileOfTheSameBytesHaveOneHash()
    {
        string path = Path.Combine(m_Folder, "a.bundle");
        File.WriteAllBytes(path, Bundles.Make("a"));

        // Hashing a file on disk must match hashing the same bytes in memory, while a bundle with
        // other contents must give another hash.
        Assert.Equal(HashingHelper.ComputeHash(path), Bundles.Hash(Bundles.Make("a")));
        Assert.NotEqual(HashingHelper.ComputeHash(path), Bundles.Hash(Bundles.Make("b")));
    }

    [Fact]
    public void EntriesSurviveANewStoreAndRetentionDropsOldOnesWithTheirFiles()
    {
        string metadataPath = Path.Combine(m_Folder, "metadata.tsv");
        var store = new MetadataStore(metadataPath, m_Folder, 30);
        store.SaveCached("cached");
        store.SaveSkipped("skipped");
        store.SaveCached("deleted");
        // Delete has to persist, because the reopened store below must not find "deleted".
        store.Delete("deleted");

        store = new MetadataStore(metadataPath, m_Folder, 30);
        Assert.True(store.TryGetAndTouch("cached", out bool skip));
        Assert.False(skip);
        Assert.True(store.TryGetAndTouch("skipped", out skip));
        Assert.True(skip);
        Assert.False(store.TryGetAndTouch("deleted", out _));

        // Twenty days unused: kept for 30 days of retention, dropped for 10 unless used since.
        string old = DateTime.UtcNow.AddDays(-20).ToString("o");
        // Lines are appended in the store's own tab-separated name, state and round-trip timestamp
        // layout.
        File.AppendAllLines(metadataPath, [$"old\tcached\t{old}", $"touched\tskipped\t{old}"]);
        File.WriteAllText(Path.Combine(m_Folder, "old.assetbundle"), "cached copy");
        File.WriteAllText(Path.Combine(m_Folder, "cached.assetbundle"), "cached copy");
        // With 30 days of retention, "touched" is kept, and touching it refreshes its last use.
        Assert.True(new MetadataStore(metadataPath, m_Folder, 30).TryGetAndTouch("touched", out _));

        // With 10 days, "old" is 20 days unused, so it goes and its copy is deleted. "cached" was
        // touched above and keeps its copy.
        store = new MetadataStore(metadataPath, m_Folder, 10);
        Assert.False(store.TryGetAndTouch("old", out _));
        Assert.False(File.Exists(Path.Combine(m_Folder, "old.assetbundle")));
        Assert.True(File.Exists(Path.Combine(m_Folder, "cached.assetbundle")));
        Assert.True(store.TryGetAndTouch("touched", out _));
        Assert.True(store.TryGetAndTouch("cached", out _));
    }
}
