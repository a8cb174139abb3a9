/*
 * Names a bundle by its content: the same bytes give the same hash, read from a stream or a file,
 * so the worker can also tell when recompression left a bundle unchanged.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace FastAssetBundleLoader.Helpers;

internal static class HashingHelper
{
    /// <summary>
    /// MD5 for its speed on every load: the hash only names content and guards nothing.
    /// </summary>
    public static string ComputeHash(Stream stream)
    {
        using var md5 = MD5.Create();
        return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty).ToLowerInvariant();
    }

    public static string ComputeHash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
        return ComputeHash(stream);
    }
}
