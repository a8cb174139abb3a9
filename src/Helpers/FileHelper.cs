/*
 * File work of the cache worker that must not throw into it: deleting outputs and temp copies,
 * and waiting until a queued bundle can be read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace FastAssetBundleLoader.Helpers;

internal static class FileHelper
{
    public static bool TryDeleteFile(string path, out Exception? error)
    {
        error = null;
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return true;
        }
        catch (Exception e)
        {
            error = e;
            return false;
        }
    }

    /// <summary>
    /// The game may still be writing or holding the file; after the given seconds the last error
    /// is thrown, so the worker logs it and moves on.
    /// </summary>
    public static async Task WaitUntilReadableAsync(string path, int seconds)
    {
        Stopwatch waited = Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return;
                }
            }
            catch (Exception e) when ((e is IOException or UnauthorizedAccessException) && waited.Elapsed.TotalSeconds < seconds)
            {
                await Task.Delay(100);
            }
        }
    }
}
