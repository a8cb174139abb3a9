/*
 * Stand-in for the Unity engine, which is not on these machines. It holds only the types and
 * members that FastAssetBundleLoader and its example host call, with plain behaviour computed from
 * the input: a loaded bundle only records where it was read from (its name is the file's path,
 * "stream" or "memory") and is null when the data is not a UnityFS bundle; recompression rewrites
 * the header's compression flags and keeps the rest; asynchronous operations finish at once.
 * MainThreadContext plays the context that Unity installs on its main thread and runs each frame.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

#pragma warning disable CS0660, CS0661 // Like Unity's, == compares engine objects and Equals is left alone.

namespace UnityEngine
{
    public class Object
    {
        private bool m_IsDestroyed;

        public string name { get; set; } = string.Empty;

        /// <summary>
        /// An object whose engine part is gone compares equal to null, as in Unity.
        /// </summary>
        public static bool operator ==(Object? first, Object? second) => IsMissing(first) ? IsMissing(second) : ReferenceEquals(first, second);

        public static bool operator !=(Object? first, Object? second) => !(first == second);

        protected void ReleaseEngineObject() => m_IsDestroyed = true;

        private static bool IsMissing(Object? engineObject) => engineObject is null || engineObject.m_IsDestroyed;
    }

    /// <summary>
    /// Every method that Harmony patches is kept from inlining, and each public overload calls its
    /// reader directly, so one load passes through exactly one patched method.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private AssetBundle(string source)
        {
            name = source;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle? LoadFromFile(string path) => ReadFile(path, 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle? LoadFromFile(string path, uint crc) => ReadFile(path, 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle? LoadFromFile(string path, uint crc, ulong offset) => ReadFile(path, offset);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new(ReadFile(path, 0));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => new(ReadFile(path, 0));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) => new(ReadFile(path, offset));

        public static AssetBundle? LoadFromStream(Stream stream) => LoadFromStreamInternal(stream, 0);

        public static AssetBundle? LoadFromStream(Stream stream, uint crc) => LoadFromStreamInternal(stream, crc);

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) => LoadFromStreamAsyncInternal(stream, 0);

        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc) => LoadFromStreamAsyncInternal(stream, crc);

        public static AssetBundle? LoadFromMemory(byte[] binary) => LoadFromMemory_Internal(binary, 0);

        public static AssetBundle? LoadFromMemory(byte[] binary, uint crc) => LoadFromMemory_Internal(binary, crc);

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => LoadFromMemoryAsync_Internal(binary, 0);

        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => LoadFromMemoryAsync_Internal(binary, crc);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AssetBundle? LoadFromStreamInternal(Stream stream, uint crc) => Read(stream, "stream");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AssetBundleCreateRequest LoadFromStreamAsyncInternal(Stream stream, uint crc) => new(Read(stream, "stream"));

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AssetBundle? LoadFromMemory_Internal(byte[] binary, uint crc) => Read(new MemoryStream(binary), "memory");

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static AssetBundleCreateRequest LoadFromMemoryAsync_Internal(byte[] binary, uint crc) => new(Read(new MemoryStream(binary), "memory"));

        /// <summary>
        /// Writes the input with the compression bits of the header's flags set to the method's,
        /// so an input that already has them comes out byte-identical.
        /// </summary>
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath, BuildCompression method, uint expectedCRC, ThreadPriority priority)
        {
            byte[] data = File.ReadAllBytes(inputPath);
            // The flags are the last of the header's fields: after the signature, the format
            // version, two strings, the size and two block info sizes.
            int firstStringEnd = data.Length > 12 ? Array.IndexOf(data, (byte)0, 12) : -1;
            int secondStringEnd = firstStringEnd < 0 ? -1 : Array.IndexOf(data, (byte)0, firstStringEnd + 1);
            int flagsEnd = secondStringEnd + 21;
            if (!IsUnityFs(data) || secondStringEnd < 0 || flagsEnd > data.Length)
            {
                return new AssetBundleRecompressOperation(AssetBundleLoadResult.NotValidAssetBundle, $"\"{inputPath}\" is not a UnityFS bundle.");
            }

            data[flagsEnd - 1] = (byte)((data[flagsEnd - 1] & ~0x3F) | method.CompressionType);
            File.WriteAllBytes(outputPath, data);
            return new AssetBundleRecompressOperation(AssetBundleLoadResult.Success, "Recompressed.");
        }

        public void Unload(bool unloadAllLoadedObjects) => ReleaseEngineObject();

        private static AssetBundle? ReadFile(string path, ulong offset)
        {
            if (!File.Exists(path))
            {
                return null;
            }

            using var stream = File.OpenRead(path);
            stream.Seek((long)offset, SeekOrigin.Begin);
            return Read(stream, path);
        }

        private static AssetBundle? Read(Stream stream, string source)
        {
            var signature = new byte[8];
            int read = stream.Read(signature, 0, signature.Length);
            return IsUnityFs(signature) && read == signature.Length ? new AssetBundle(source) : null;
        }

        private static bool IsUnityFs(byte[] data) => data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 8) == "UnityFS\0";
    }

    public class AsyncOperation
    {
        public bool isDone => true;

        /// <summary>
        /// As in Unity, a handler added after the operation finished is called at once.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add => value(this);
            remove { }
        }
    }

    public sealed class AssetBundleCreateRequest(AssetBundle? bundle) : AsyncOperation
    {
        public AssetBundle? assetBundle { get; } = bundle;
    }

    public sealed class AssetBundleRecompressOperation(AssetBundleLoadResult loadResult, string message) : AsyncOperation
    {
        public AssetBundleLoadResult result { get; } = loadResult;

        public bool success => result == AssetBundleLoadResult.Success;

        public string humanReadableResult { get; } = message;
    }

    public enum AssetBundleLoadResult
    {
        Success,
        NotValidAssetBundle
    }

    public readonly struct BuildCompression(byte compressionType)
    {
        /// <summary>
        /// 2 is LZ4 in the compression bits of a UnityFS header's flags.
        /// </summary>
        public static readonly BuildCompression LZ4Runtime = new(2);

        internal byte CompressionType { get; } = compressionType;
    }

    public enum ThreadPriority
    {
        Low,
        BelowNormal,
        Normal,
        High
    }

    /// <summary>
    /// Unity makes a context like this current on its main thread and runs what was posted to it
    /// once a frame; the host calls RunFrame for each of its frames.
    /// </summary>
    public sealed class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback Callback, object? State)> m_Posted = new();

        public override void Post(SendOrPostCallback d, object? state) => m_Posted.Enqueue((d, state));

        public void RunFrame()
        {
            for (int count = m_Posted.Count; count > 0 && m_Posted.TryDequeue(out var posted); count--)
            {
                posted.Callback(posted.State);
            }
        }
    }
}
