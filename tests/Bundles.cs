/*
 * Makes small UnityFS bundles for the tests: a header with the given format version and
 * compression bits, followed by the content that tells one bundle from another.
 */
using System.IO;
using System.Text;
using FastAssetBundleLoader.Helpers;

namespace FastAssetBundleLoader.Tests;

internal static class Bundles
{
    public const byte Lzma = 1;
    public const byte Lz4 = 2;

    public static byte[] Make(string content, byte compression = Lzma, byte formatVersion = 7) =>
        [.. "UnityFS\0"u8, 0, 0, 0, formatVersion, .. "5.x.x\02020.3.1f1\0"u8, 0, 0, 0, 0, 0, 0, 0, 64, 0, 0, 0, 16, 0, 0, 0, 16, 0, 0, 0, compression, .. Encoding.UTF8.GetBytes(content)];

    public static string Hash(byte[] bundle) => HashingHelper.ComputeHash(new MemoryStream(bundle));
}
