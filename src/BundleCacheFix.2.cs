/*
 * Intercepts Unity asset bundle loads from streams, byte arrays and files. When a bundle's block
 * data is solid-compressed, it queues a background recompression to LZ4 into the BepInEx cache,
 * keyed by the bundle's size and a hash of its head and tail. Apply patches each listed load
 * overload with prefixes that go through CopyFor, which computes the key with SolidLzmaKey and
 * IsLzmaBundle and then either returns an existing copy through Ready or starts StartConversion
 * once per key. The load that starts a conversion still uses the original data; later loads,
 * including those in later runs, receive the converted copy. Apply must run first, since it sets
 * the log and directory that every other method uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// One-time cost on the next load instead of every time: turns solid-compressed
    /// bundles into chunk-compressed copies that load faster. Bundles that
    /// are already chunk-compressed load as before.
    /// </summary>
    internal static class BundleCacheFix
    {
        /// <summary>
        /// Inputs shorter than this, 256 KiB, are never inspected or converted, so small bundles
        /// skip the header read and hashing.
        /// </summary>
        private const long MinBundleBytes = 256 * 1024;

        /// <summary>
        /// Up to this many bytes, 1 MiB, from the end of the bundle go into the key hash along with
        /// its head.
        /// </summary>
        private const int TailBytes = 1024 * 1024;

        /// <summary>
        /// Suffix of finished copies; Ready, StartConversion and CleanUp all build or match file
        /// names with it.
        /// </summary>
        private const string Extension = ".lz4bundle";
        /// <summary>
        /// Keys whose conversion has started in this run. Entries are only ever added, so a key is
        /// converted at most once per run even when its conversion fails, and two loads of one
        /// bundle before it finishes queue only one conversion.
        /// </summary>
        private static readonly HashSet<string> Converting = new HashSet<string>();
        /// <summary>
        /// Per-path key cache, matched case-insensitively and valid while the file's length and
        /// last write time are unchanged; a null Key records a file already found not to need
        /// conversion.
        /// </summary>
        private static readonly Dictionary<string, FileKey> FileKeys = new Dictionary<string, FileKey>(StringComparer.OrdinalIgnoreCase);
        private static string _dir;
        private static ManualLogSource _log;

        /// <summary>
        /// Counters for loads served from a copy and for conversions started, finished and failed,
        /// plus the megabytes (1e6 bytes) of source handed to the converter.
        /// </summary>
        internal static int LoadedFromCopy;
        internal static int Queued;
        internal static int Converted;
        internal static int Failed;
        internal static double SourceMegabytes;

        /// <summary>
        /// Returns null after patching, or a reason when a load overload or the recompression
        /// method can't be found. In that case nothing is patched, because every lookup finishes
        /// before the second loop patches anything.
        /// </summary>
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _dir = Path.Combine(Path.Combine(BepInEx.Paths.CachePath, "ValPerfPatcher"), "bundles");
            Directory.CreateDirectory(_dir);
            // This runs before any conversion of this run starts, so the .src and .tmp files it
            // removes can only be leftovers of an earlier run.
            CleanUp();

            Type t = typeof(AssetBundle);
            (string Name, Type[] Args, string Patch)[] loads =
            {
                ("LoadFromStream", new[] { typeof(Stream) }, nameof(Stream1)),
                ("LoadFromStream", new[] { typeof(Stream), typeof(uint) }, nameof(Stream2)),
                ("LoadFromStream", new[] { typeof(Stream), typeof(uint), typeof(uint) }, nameof(Stream2)),
                ("LoadFromStreamAsync", new[] { typeof(Stream) }, nameof(StreamAsync1)),
                ("LoadFromStreamAsync", new[] { typeof(Stream), typeof(uint) }, nameof(StreamAsync2)),
                ("LoadFromStreamAsync", new[] { typeof(Stream), typeof(uint), typeof(uint) }, nameof(StreamAsync2)),
                ("LoadFromMemory", new[] { typeof(byte[]) }, nameof(Memory1)),
                ("LoadFromMemory", new[] { typeof(byte[]), typeof(uint) }, nameof(Memory2)),
                ("LoadFromMemoryAsync", new[] { typeof(byte[]) }, nameof(MemoryAsync1)),
                ("LoadFromMemoryAsync", new[] { typeof(byte[]), typeof(uint) }, nameof(MemoryAsync2)),
                ("LoadFromFile", new[] { typeof(string) }, nameof(File1)),
                ("LoadFromFile", new[] { typeof(string), typeof(uint) }, nameof(File2)),
                ("LoadFromFile", new[] { typeof(string), typeof(uint), typeof(ulong) }, nameof(File3)),
                ("LoadFromFileAsync", new[] { typeof(string) }, nameof(File1)),
                ("LoadFromFileAsync", new[] { typeof(string), typeof(uint) }, nameof(File2)),
                ("LoadFromFileAsync", new[] { typeof(string), typeof(uint), typeof(ulong) }, nameof(File3))
            };
            MethodInfo convert = AccessTools.DeclaredMethod(t, "RecompressAssetBundleAsync");
            var methods = new List<(MethodInfo Method, string Patch)>();
            foreach ((string name, Type[] args, string patch) in loads)
            {
                MethodInfo m = AccessTools.DeclaredMethod(t, name, args);
                if (m == null || convert == null)
                {
                    return "Unity's asset bundle loading has changed since this fix was written";
                }
                methods.Add((m, patch));
            }
            foreach ((MethodInfo Method, string Patch) in methods)
            {
                // A stream or memory prefix returns false to skip Unity's own load when it has set
                // __result itself. A file prefix instead rewrites the path argument so that
                // Unity's method opens the copy.
                harmony.Patch(Method, prefix: new HarmonyMethod(typeof(BundleCacheFix), Patch));
            }
            return null;
        }

        /// <summary>Loads a bundle from a stream, unless a fast-loading copy exists.</summary>
        private static bool Stream1(Stream stream, ref AssetBundle __result)
        {
            return Replace(CopyFor(stream), ref __result);
        }

        private static bool Stream2(Stream stream, uint crc, ref AssetBundle __result)
        {
            // A nonzero CRC makes the prefix return true at once, so Unity's original load runs
            // with the caller's CRC and CopyFor is never called.
            return crc != 0 || Replace(CopyFor(stream), ref __result);
        }

        private static bool StreamAsync1(Stream stream, ref AssetBundleCreateRequest __result)
        {
            return ReplaceAsync(CopyFor(stream), ref __result);
        }

        private static bool StreamAsync2(Stream stream, uint crc, ref AssetBundleCreateRequest __result)
        {
            return crc != 0 || ReplaceAsync(CopyFor(stream), ref __result);
        }

        private static bool Memory1(byte[] binary, ref AssetBundle __result)
        {
            return Replace(CopyFor(binary), ref __result);
        }

        private static bool Memory2(byte[] binary, uint crc, ref AssetBundle __result)
        {
            return crc != 0 || Replace(CopyFor(binary), ref __result);
        }

        private static bool MemoryAsync1(byte[] binary, ref AssetBundleCreateRequest __result)
        {
            return ReplaceAsync(CopyFor(binary), ref __result);
        }

        private static bool MemoryAsync2(byte[] binary, uint crc, ref AssetBundleCreateRequest __result)
        {
            return crc != 0 || ReplaceAsync(CopyFor(binary), ref __result);
        }

        private static void File1(ref string path)
        {
            Redirect(ref path);
        }

        private static void File2(ref string path, uint crc)
        {
            if (crc == 0)
            {
                Redirect(ref path);
            }
        }

        private static void File3(ref string path, uint crc, ulong offset)
        {
            // An offset points into the original file, so loads with an offset or a CRC keep the
            // original path.
            if (crc == 0 && offset == 0)
            {
                Redirect(ref path);
            }
        }

        /// <summary>
        /// Returns true, letting the original load run, when there is no copy or the copy fails to
        /// load; otherwise returns false with __result set to the copy's bundle.
        /// </summary>
        private static bool Replace(string copy, ref AssetBundle __result)
        {
            if (copy == null)
            {
                return true;
            }
            // This call also goes through the File1 prefix, where CopyFor(string) sees a path
            // inside the cache directory and leaves it unchanged.
            AssetBundle bundle = AssetBundle.LoadFromFile(copy);
            if (bundle == null)
            {
                _log.LogWarning("Asset bundle copy " + Path.GetFileName(copy) + " didn't load; using the mod's own bundle.");
                return true;
            }
            LoadedFromCopy++;
            __result = bundle;
            return false;
        }

        private static bool ReplaceAsync(string copy, ref AssetBundleCreateRequest __result)
        {
            if (copy == null)
            {
                return true;
            }
            // Unlike Replace, this can't notice a request that fails later; only a null request
            // falls back to the original load.
            AssetBundleCreateRequest request = AssetBundle.LoadFromFileAsync(copy);
            if (request == null)
            {
                return true;
            }
            LoadedFromCopy++;
            __result = request;
            return false;
        }

        private static void Redirect(ref string path)
        {
            string copy = CopyFor(path);
            if (copy == null)
            {
                return;
            }
            // The copy is counted as used here, before Unity has actually opened it.
            LoadedFromCopy++;
            path = copy;
        }

        /// <summary>
        /// The fast-loading copy of the bundle in this stream, queueing its
        /// conversion first when there is none.
        /// </summary>
        private static string CopyFor(byte[] binary)
        {
            if (binary == null || binary.Length < MinBundleBytes)
            {
                return null;
            }
            // A non-writable view over the caller's array, so the bytes are read in place rather
            // than duplicated; disposing the view leaves the array untouched.
            using (MemoryStream view = new MemoryStream(binary, false))
            {
                return CopyFor(view);
            }
        }

        /// <summary>
        /// Returns the copy's path or null. It also returns null the first time it sees a
        /// solid-compressed bundle, since the conversion only starts here, so that load still uses
        /// the caller's data.
        /// </summary>
        private static string CopyFor(Stream stream)
        {
            try
            {
                if (stream == null || !stream.CanRead || !stream.CanSeek)
                {
                    return null;
                }
                // Only the bytes from the current position on are treated as the bundle, and the
                // position is restored after each read so the original load starts where the
                // caller left it.
                long start = stream.Position;
                long length = stream.Length - start;
                if (length < MinBundleBytes)
                {
                    return null;
                }
                string key;
                try
                {
                    key = SolidLzmaKey(stream, start, length);
                }
                finally
                {
                    stream.Position = start;
                }
                if (key == null)
                {
                    return null;
                }
                string copy = Ready(key);
                if (copy == null && Converting.Add(key))
                {
                    // Unity's recompression reads from a path, so the stream's bytes are written
                    // to a source file in the cache, which is deleted once the conversion ends.
                    string source = Path.Combine(_dir, key + ".src");
                    try
                    {
                        using (FileStream dest = File.Create(source))
                        {
                            stream.CopyTo(dest);
                        }
                    }
                    finally
                    {
                        stream.Position = start;
                    }
                    StartConversion(key, source, deleteSource: true);
                }
                return copy;
            }
            catch (Exception exception)
            {
                // Any error here falls back to the usual load, including an EndOfStreamException
                // from a short stream or an exception thrown while decoding malformed header data.
                _log.LogWarning("Asset bundle cache: " + exception.GetType().Name + ": " + exception.Message + "; using the usual load.");
                return null;
            }
        }

        private static string CopyFor(string path)
        {
            try
            {
                // Paths inside the cache directory are the copies themselves, loaded through
                // LoadFromFile by Replace and ReplaceAsync; skipping them keeps a copy from being
                // inspected or converted again.
                if (string.IsNullOrEmpty(path) || path.StartsWith(_dir, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < MinBundleBytes)
                {
                    return null;
                }
                FileKey cached;
                // The key is recomputed only when the path is new or its length or write time has
                // changed, for example when a mod update replaces the file.
                if (!FileKeys.TryGetValue(path, out cached) || cached.Length != info.Length || cached.Written != info.LastWriteTimeUtc)
                {
                    cached = new FileKey { Length = info.Length, Written = info.LastWriteTimeUtc };
                    // The share flags let other code keep reading, writing or deleting the file
                    // while the header and tail are read.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        cached.Key = SolidLzmaKey(stream, 0, info.Length);
                    }
                    FileKeys[path] = cached;
                }
                if (cached.Key == null)
                {
                    return null;
                }
                string copy = Ready(cached.Key);
                if (copy == null && Converting.Add(cached.Key))
                {
                    // The mod's own file is the source here, so it is kept after the conversion.
                    StartConversion(cached.Key, path, deleteSource: false);
                }
                return copy;
            }
            catch (Exception exception)
            {
                _log.LogWarning("Asset bundle cache: " + exception.GetType().Name + ": " + exception.Message + "; using the usual load.");
                return null;
            }
        }

        private static string Ready(string key)
        {
            string copy = Path.Combine(_dir, key + Extension);
            if (!File.Exists(copy))
            {
                return null;
            }
            try
            {
                // Touching the copy marks it as used, so CleanUp's 30-day age counts from its last
                // load; if the touch fails, the copy may be removed sooner.
                File.SetLastWriteTimeUtc(copy, DateTime.UtcNow);
            }
            catch
            {
            }
            return copy;
        }

        /// <summary>
        /// Starts Unity's background recompression to LZ4 at low thread priority, writing into a
        /// .tmp file that the completion handler moves to the final name.
        /// </summary>
        private static void StartConversion(string key, string source, bool deleteSource)
        {
            string temp = Path.Combine(_dir, key + ".tmp");
            string copy = Path.Combine(_dir, key + Extension);
            SourceMegabytes += new FileInfo(source).Length / 1e6;
            AssetBundleRecompressOperation operation =
                AssetBundle.RecompressAssetBundleAsync(source, temp, BuildCompression.LZ4Runtime, 0U, ThreadPriority.Low);
            // Null means Unity didn't start the operation; it is counted as failed, and a source
            // written from a stream is removed.
            if (operation == null)
            {
                if (deleteSource)
                {
                    TryDelete(source);
                }
                Failed++;
                return;
            }
            Queued++;
            operation.completed += _ =>
            {
                try
                {
                    if (operation.success && File.Exists(temp))
                    {
                        // Writing to .tmp and moving it means a file under the final name only
                        // appears complete, so Ready never hands out a half-written copy.
                        // File.Move throws if the destination already exists, and that ends in the
                        // catch below.
                        File.Move(temp, copy);
                        Converted++;
                        _log.LogInfo(string.Format("Asset bundle {0}: fast-loading copy ready ({1:F1} MB), used from the next load.", Path.GetFileName(source), new FileInfo(copy).Length / 1e6));
                    }
                    else
                    {
                        Failed++;
                        _log.LogWarning("Asset bundle " + Path.GetFileName(source) + ": conversion failed (" + operation.humanReadableResult + "); it keeps loading the usual way.");
                    }
                }
                catch (Exception exception)
                {
                    _log.LogWarning("Asset bundle " + key + ": " + exception.Message);
                }
                finally
                {
                    // After a successful move the .tmp file is already gone, so this deletion only
                    // clears partial output after a failure or an error.
                    if (deleteSource)
                    {
                        TryDelete(source);
                    }
                    TryDelete(temp);
                }
            };
        }

        /// <summary>The key of a bundle that stores its data solid-compressed; null otherwise.</summary>
        private static string SolidLzmaKey(Stream stream, long start, long length)
        {
            byte[] head = new byte[(int)Math.Min(length, 65536)];
            ReadFully(stream, head, head.Length);
            if (!IsLzmaBundle(stream, start, length, head))
            {
                return null;
            }
            byte[] version = Encoding.UTF8.GetBytes(Application.unityVersion);
            // 64-bit FNV-1a over the Unity version, the first 4 KiB of the head and up to the last
            // 1 MiB. Because the engine version is included, a different engine version yields new
            // keys and existing copies aren't reused.
            ulong hash = 14695981039346656037UL;
            hash = Fnv(hash, version, version.Length);
            hash = Fnv(hash, head, Math.Min(head.Length, 4096));
            int tail = (int)Math.Min(length, TailBytes);
            byte[] ending = new byte[tail];
            // For bundles up to 1 MiB the tail is the whole bundle, so this seeks back to start.
            stream.Position = start + length - tail;
            ReadFully(stream, ending, tail);
            hash = Fnv(hash, ending, tail);
            // For example, a 300000-byte bundle gives a key of 493e0- followed by 16 hex digits of
            // the hash.
            return $"{length:x}-{hash:x16}";
        }

        /// <summary>
        /// Parses the UnityFS header in head, locates the block table and LZ4-decodes it when
        /// needed, then returns true as soon as any storage block entry has the low six bits of its
        /// flags equal to 1.
        /// </summary>
        private static bool IsLzmaBundle(Stream stream, long start, long length, byte[] head)
        {
            int at = 0;
            if (head.Length < 64 || ReadCString(head, ref at) != "UnityFS")
            {
                return false;
            }
            // Header integers are big-endian; the two strings after the version are skipped
            // unread.
            uint version = ReadU32(head, ref at);
            ReadCString(head, ref at);
            ReadCString(head, ref at);
            at += 8; // total size
            // The block table's stored and decoded sizes. Values above int.MaxValue turn negative
            // in the cast and are rejected by the check below.
            int size = (int)ReadU32(head, ref at);
            int blocks = (int)ReadU32(head, ref at);
            uint flags = ReadU32(head, ref at);
            if (version >= 7)
            {
                // From format version 7 on, the table starts at the next multiple of 16; for
                // example, 45 becomes 48.
                at = (at + 15) / 16 * 16;
            }
            if (size <= 0 || blocks <= 0 || size > length || blocks > 64 * 1024 * 1024)
            {
                return false;
            }
            byte[] entry = new byte[size];
            // Flag 0x80 puts the table at the end of the bundle data. Otherwise it follows the
            // header: it is copied from head when it fits in the first 64 KiB and read from the
            // stream when it doesn't.
            if ((flags & 0x80) != 0)
            {
                // machinery at the end of the file
                stream.Position = start + length - size;
                ReadFully(stream, entry, size);
            }
            else if (at + size <= head.Length)
            {
                Buffer.BlockCopy(head, at, entry, 0, size);
            }
            else
            {
                stream.Position = start + at;
                ReadFully(stream, entry, size);
            }
            uint compression = flags & 0x3F;
            if (compression != 0)
            {
                // Values 2 and 3 are decoded with Lz4Block; any other nonzero table compression
                // isn't handled, and the bundle is treated as not convertible.
                if (compression != 2 && compression != 3)
                {
                    return false;
                }
                entry = Lz4Block(entry, blocks);
            }
            // The decoded table begins with 16 skipped bytes, followed by a big-endian block count
            // and then 10-byte entries whose last two bytes hold the flags.
            at = 16;
            int count = ReadI32BE(entry, at);
            at += 4;
            // 20 + count * 10 covers the 16 skipped bytes, the count itself and every entry; a
            // table too short for all of them is rejected.
            if (count <= 0 || 20 + count * 10 > entry.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (((entry[at + 8] << 8 | entry[at + 9]) & 0x3F) == 1)
                {
                    return true;
                }
                at += 10;
            }
            return false;
        }

        /// <summary>
        /// Decodes one LZ4 block into an array of exactly size bytes, stopping when the input or
        /// output runs out. Output that is never reached stays zero, and malformed input throws,
        /// which CopyFor catches.
        /// </summary>
        private static byte[] Lz4Block(byte[] src, int size)
        {
            var dst = new byte[size];
            int s = 0, d = 0;
            while (s < src.Length && d < size)
            {
                int token = src[s++];
                int literals = token >> 4;
                // A length nibble of 15 is extended by the following bytes until one of them is
                // below 255; for example, 15, 255, 10 gives 280.
                if (literals == 15)
                {
                    int b;
                    do
                    {
                        b = src[s++];
                        literals += b;
                    }
                    while (b == 255);
                }
                Buffer.BlockCopy(src, s, dst, d, literals);
                s += literals;
                d += literals;
                // The last sequence of a block carries literals only, so the loop ends here
                // without reading an offset.
                if (s >= src.Length || d >= size)
                {
                    break;
                }
                // Offsets are little-endian, unlike the bundle header's fields.
                int offset = src[s] | src[s + 1] << 8;
                s += 2;
                int match = token & 0x0F;
                if (match == 15)
                {
                    int b;
                    do
                    {
                        b = src[s++];
                        match += b;
                    }
                    while (b == 255);
                }
                // Matches are at least 4 bytes long, so a nibble of 0 means 4.
                match += 4;
                // Copying byte by byte lets a match overlap its own output; for example, offset 1
                // with length 6 repeats the last byte six times.
                for (int i = 0; i < match; i++)
                {
                    dst[d] = dst[d - offset];
                    d++;
                }
            }
            return dst;
        }

        private static ulong Fnv(ulong hash, byte[] data, int count)
        {
            for (int i = 0; i < count; i++)
            {
                hash = (hash ^ data[i]) * 1099511628211UL;
            }
            return hash;
        }

        /// <summary>
        /// Advances past the zero terminator; if there is none, it stops one past the buffer's end.
        /// </summary>
        private static string ReadCString(byte[] b, ref int i)
        {
            int start = i;
            while (i < b.Length && b[i] != 0)
            {
                i++;
            }
            string value = Encoding.ASCII.GetString(b, start, i - start);
            i++;
            return value;
        }

        private static uint ReadU32(byte[] b, ref int i)
        {
            int value = b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
            i += 4;
            return (uint)value;
        }

        private static int ReadI32BE(byte[] b, int i)
        {
            return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked, so this loops; a zero read throws rather
        /// than leaving the buffer partly filled.
        /// </summary>
        private static void ReadFully(Stream s, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
        }

        /// <summary>Removes temporary files and copies that nobody has loaded for a month.</summary>
        private static void CleanUp()
        {
            foreach (string file in Directory.GetFiles(_dir))
            {
                if (file.EndsWith(".src") || file.EndsWith(".tmp"))
                {
                    TryDelete(file);
                }
                else if (file.EndsWith(Extension) && File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-30))
                {
                    TryDelete(file);
                }
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One file path's cached key, along with the length and write time it was computed for.
        /// </summary>
        private sealed class FileKey
        {
            public long Length;
            public DateTime Written;
            public string Key;
        }
    }
}
