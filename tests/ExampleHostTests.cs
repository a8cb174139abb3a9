/*
 * Starts of the example host as a game instance of its own, for what a started process can no
 * longer change: the cache disabled in the config, and a cache that another instance holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FastAssetBundleLoader.Tests;

public sealed class ExampleHostTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each run gets a fresh folder. It becomes the
    /// example's working directory, which puts BepInEx's config and cache folders inside it.
    /// </summary>
    private readonly string m_GameFolder = Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void WithTheCacheDisabledEveryLoadIsTheOriginal()
    {
        Directory.CreateDirectory(Path.Combine(m_GameFolder, "BepInEx", "config"));
        // Only Enabled is written. Bind keeps that line and adds the other entries with their
        // defaults.
        File.WriteAllText(Path.Combine(m_GameFolder, "BepInEx", "config", "FastAssetBundleLoader.cfg"), "[AssetBundleCache]\nEnabled = false\n");

        string output = RunExample("memory");
        Assert.Contains("Asset bundle cache is disabled via config.", output);
        Assert.Contains("second memory load of a.bundle: memory", output);
    }

    [Fact]
    public void WhileAnotherInstanceHoldsTheCacheEveryLoadIsTheOriginal()
    {
        string cachePath = Path.Combine(m_GameFolder, "BepInEx", "cache", "FastAssetBundleLoader");
        Directory.CreateDirectory(cachePath);
        // Opening the lock file with FileShare.None plays another instance that holds the cache.
        // The using keeps the handle open until the test returns, so it spans the whole child
        // process.
        using var otherInstance = new FileStream(Path.Combine(cachePath, ".cache.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

        string output = RunExample("file");
        Assert.Contains("Shared cache is busy or unavailable", output);
        Assert.Contains("second file load of a.bundle: a.bundle", output);
    }

    private string RunExample(string loadWay)
    {
        File.WriteAllBytes(Path.Combine(m_GameFolder, "a.bundle"), Bundles.Make("a"));
        // The bundle path is relative and resolves against the working directory. A file load's
        // bundle name is that path, which is what the assertion at 862 expects.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "FastAssetBundleLoader.Example.dll"), loadWay, "a.bundle"])
        {
            WorkingDirectory = m_GameFolder,
            RedirectStandardOutput = true,
        };
        using var example = Process.Start(start)!;
        // Output is read to the end before WaitForExit, so a full output pipe cannot stall the
        // child.
        string output = example.StandardOutput.ReadToEnd();
        example.WaitForExit();
        return output;
    }
}
