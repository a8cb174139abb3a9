/*
 * Example host: does the part of BepInEx and a Unity game around the patcher, with the stand-ins
 * from stubs/. It makes the main thread's context current as Unity does, starts the patcher as
 * BepInEx's preloader and chainloader do, then loads each bundle named on the command line, runs
 * frames so the cache worker can finish, and loads them again, printing what each load read.
 *
 * Usage: FastAssetBundleLoader.Example [file|file-async|stream|stream-async|memory|memory-async] BUNDLE...
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using FastAssetBundleLoader;
using UnityEngine;

var mainThread = new MainThreadContext();
SynchronizationContext.SetSynchronizationContext(mainThread);

string[] loadWays = { "file", "file-async", "stream", "stream-async", "memory", "memory-async" };
bool loadWayGiven = args.Length > 0 && loadWays.Contains(args[0]);
string loadWay = loadWayGiven ? args[0] : "file";
string[] bundlePaths = args.Skip(loadWayGiven ? 1 : 0).ToArray();

// The preloader patches the assemblies that a patcher targets, then lets it finish.
Console.WriteLine($"Assemblies the patcher targets: {FastAssetBundleLoaderPatcher.TargetDLLs.Count()}");
FastAssetBundleLoaderPatcher.Finish();
Chainloader.Initialize();

LoadAll("first");
// About 60 frames a second, for long enough that the worker caches small bundles.
for (Stopwatch frames = Stopwatch.StartNew(); frames.ElapsedMilliseconds < 2000; Thread.Sleep(16))
{
    mainThread.RunFrame();
}

LoadAll("second");

void LoadAll(string round)
{
    foreach (string path in bundlePaths)
    {
        AssetBundle? bundle = Load(path);
        Console.WriteLine($"{round} {loadWay} load of {path}: {(bundle != null ? bundle.name : "failed")}");
        bundle?.Unload(false);
    }
}

AssetBundle? Load(string path)
{
    using Stream? stream = loadWay.StartsWith("stream") ? File.OpenRead(path) : null;
    return loadWay switch
    {
        "file" => AssetBundle.LoadFromFile(path),
        "file-async" => WaitFrames(AssetBundle.LoadFromFileAsync(path)),
        "stream" => AssetBundle.LoadFromStream(stream!),
        "stream-async" => WaitFrames(AssetBundle.LoadFromStreamAsync(stream!)),
        "memory" => AssetBundle.LoadFromMemory(File.ReadAllBytes(path)),
        _ => WaitFrames(AssetBundle.LoadFromMemoryAsync(File.ReadAllBytes(path))),
    };
}

AssetBundle? WaitFrames(AssetBundleCreateRequest request)
{
    while (!request.isDone)
    {
        mainThread.RunFrame();
    }

    return request.assetBundle;
}
