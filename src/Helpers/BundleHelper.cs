/*
 * Tells whether data is a UnityFS asset bundle that Unity's runtime LZ4 recompression can read,
 * before the bundle is hashed, queued or loaded from the cache.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace FastAssetBundleLoader.Helpers;

internal static class BundleHelper
{
    private static readonly byte[] s_Signature = Encoding.ASCII.GetBytes("UnityFS\0");

    /// <summary>
    /// The big-endian format versions that current Unity runtimes write and read: 6, 7 and 8.
    /// </summary>
    private const uint c_MinimumFormatVersion = 6;
    private const uint c_MaximumFormatVersion = 8;

    /// <summary>
    /// Reads from the stream's start and puts the position back, because the callers go on to
    /// hash or copy the same stream.
    /// </summary>
    public static bool HasSupportedUnityFsHeader(Stream stream)
    {
        long position = stream.Position;
        try
        {
            stream.Position = 0;
            var header = new byte[s_Signature.Length + 4];
            int read = 0;
            for (int count = 1; read < header.Length && count > 0; read += count)
            {
                count = stream.Read(header, read, header.Length - read);
            }

            if (read < header.Length || !header.Take(s_Signature.Length).SequenceEqual(s_Signature))
            {
                return false;
            }

            uint version = (uint)(header[8] << 24 | header[9] << 16 | header[10] << 8 | header[11]);
            return version >= c_MinimumFormatVersion && version <= c_MaximumFormatVersion;
        }
        finally
        {
            stream.Position = position;
        }
    }
}
