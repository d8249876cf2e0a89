/*
 * Intercepts Unity asset bundle loads with Harmony prefixes. For a bundle of at least 256 KB whose
 * block table lists an LZMA block, it serves a recompressed LZ4 copy from the cache folder when
 * one exists. A stream or byte array is identified by a key built from its head, its last
 * megabyte, its length and the Unity version; for a file path that key is also cached against the
 * file's length and write time. With no copy yet, the first load starts a background recompression
 * and still uses the original bytes. Apply must run first, since it sets the log and folder every
 * other method uses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ValPerfPatcher
{
    /// <summary>
    /// Mods often ship asset bundles with LZMA-compressed blocks, which Unity has to decompress whole before it
    /// can load them. The first time such a bundle is seen, a copy recompressed as LZ4 is made in the background
    /// in the cache folder; later loads of the same bundle are served from that copy.
    /// </summary>
    internal static class BundleCacheFix
    {
        /// <summary>
        /// Bundles smaller than this are never keyed or converted; each CopyFor overload returns
        /// null for them.
        /// </summary>
        const long MinBundleBytes = 256 * 1024;
        /// <summary>
        /// Size of the tail hashed into the key; a bundle shorter than this is hashed whole from
        /// its end.
        /// </summary>
        const int TailBytes = 1024 * 1024;
        const string Extension = ".lz4bundle";

        /// <summary>
        /// Cache folder set by Apply; also the prefix by which CopyFor(string) recognises its own
        /// copies.
        /// </summary>
        static string _dir;
        static ManualLogSource _log;
        /// <summary>
        /// Keys whose conversion was started this session; entries are never removed, so each key
        /// is converted at most once per run, whether it succeeds or fails.
        /// </summary>
        static readonly HashSet<string> Converting = new HashSet<string>();
        /// <summary>
        /// Per-path key cache, compared case-insensitively; a null Key is stored too, so a file
        /// found not to be an LZMA bundle isn't read again until its length or write time changes.
        /// </summary>
        static readonly Dictionary<string, FileKey> FileKeys =
            new Dictionary<string, FileKey>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Running totals for the session; nothing here resets them.
        /// </summary>
        internal static int LoadedFromCopy, Queued, Converted, Failed;
        internal static double SourceMegabytes;

        sealed class FileKey
        {
            public long Length;
            public DateTime Written;
            public string Key;
        }

        /// <summary>
        /// Returns null once patched, or a reason string when any loader overload or
        /// RecompressAssetBundleAsync is not found; in that case nothing is patched, because every
        /// target is looked up before the first Patch call. The cache folder is created and cleaned
        /// before that check.
        /// </summary>
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _dir = Path.Combine(Path.Combine(Paths.CachePath, "ValPerfPatcher"), "bundles");
            Directory.CreateDirectory(_dir);
            CleanUp();

            var loaders = typeof(AssetBundle);
            // Each entry names a loader overload, its parameter types and its prefix. Harmony
            // binds prefix parameters by name, so one prefix serves overloads with extra trailing
            // arguments, as Stream2 does for the three-argument LoadFromStream.
            var patches = new[]
            {
                ("LoadFromStream", new[] { typeof(Stream) }, "Stream1"),
                ("LoadFromStream", new[] { typeof(Stream), typeof(uint) }, "Stream2"),
                ("LoadFromStream", new[] { typeof(Stream), typeof(uint), typeof(uint) }, "Stream2"),
                ("LoadFromStreamAsync", new[] { typeof(Stream) }, "StreamAsync1"),
                ("LoadFromStreamAsync", new[] { typeof(Stream), typeof(uint) }, "StreamAsync2"),
                ("LoadFromStreamAsync", new[] { typeof(Stream), typeof(uint), typeof(uint) }, "StreamAsync2"),
                ("LoadFromMemory", new[] { typeof(byte[]) }, "Memory1"),
                ("LoadFromMemory", new[] { typeof(byte[]), typeof(uint) }, "Memory2"),
                ("LoadFromMemoryAsync", new[] { typeof(byte[]) }, "MemoryAsync1"),
                ("LoadFromMemoryAsync", new[] { typeof(byte[]), typeof(uint) }, "MemoryAsync2"),
                ("LoadFromFile", new[] { typeof(string) }, "File1"),
                ("LoadFromFile", new[] { typeof(string), typeof(uint) }, "File2"),
                ("LoadFromFile", new[] { typeof(string), typeof(uint), typeof(ulong) }, "File3"),
                ("LoadFromFileAsync", new[] { typeof(string) }, "File1"),
                ("LoadFromFileAsync", new[] { typeof(string), typeof(uint) }, "File2"),
                ("LoadFromFileAsync", new[] { typeof(string), typeof(uint), typeof(ulong) }, "File3"),
            };

            var convertMethod = AccessTools.DeclaredMethod(loaders, "RecompressAssetBundleAsync");
            var targets = new List<(MethodInfo, string)>();
            foreach (var (name, parameters, patch) in patches)
            {
                var method = AccessTools.DeclaredMethod(loaders, name, parameters);
                if (method == null || convertMethod == null) return "Unity's asset bundle loading has changed since this fix was written";
                targets.Add((method, patch));
            }
            foreach (var (method, patch) in targets)
                harmony.Patch(method, new HarmonyMethod(typeof(BundleCacheFix), patch));
            return null;
        }

        static bool Stream1(Stream stream, ref AssetBundle __result)
        {
            // A prefix returning false skips Unity's loader and hands back the bundle Replace put
            // in __result; true runs the loader as usual.
            return Replace(CopyFor(stream), ref __result);
        }

        static bool Stream2(Stream stream, uint crc, ref AssetBundle __result)
        {
            // A nonzero crc short-circuits to true before CopyFor runs, so such loads are neither
            // redirected nor queued for conversion.
            return crc != 0 || Replace(CopyFor(stream), ref __result);
        }

        static bool StreamAsync1(Stream stream, ref AssetBundleCreateRequest __result)
        {
            return ReplaceAsync(CopyFor(stream), ref __result);
        }

        static bool StreamAsync2(Stream stream, uint crc, ref AssetBundleCreateRequest __result)
        {
            return crc != 0 || ReplaceAsync(CopyFor(stream), ref __result);
        }

        static bool Memory1(byte[] binary, ref AssetBundle __result)
        {
            return Replace(CopyFor(binary), ref __result);
        }

        static bool Memory2(byte[] binary, uint crc, ref AssetBundle __result)
        {
            return crc != 0 || Replace(CopyFor(binary), ref __result);
        }

        static bool MemoryAsync1(byte[] binary, ref AssetBundleCreateRequest __result)
        {
            return ReplaceAsync(CopyFor(binary), ref __result);
        }

        static bool MemoryAsync2(byte[] binary, uint crc, ref AssetBundleCreateRequest __result)
        {
            return crc != 0 || ReplaceAsync(CopyFor(binary), ref __result);
        }

        // Never for loads with a crc check or an offset.
        static void File1(ref string path)
        {
            // Rewriting the ref path makes Unity's own loader, sync or async, open the copy
            // instead.
            Redirect(ref path);
        }

        static void File2(ref string path, uint crc)
        {
            if (crc == 0) Redirect(ref path);
        }

        static void File3(ref string path, uint crc, ulong offset)
        {
            if (crc == 0 && offset == 0) Redirect(ref path);
        }

        static bool Replace(string copy, ref AssetBundle __result)
        {
            if (copy == null) return true;
            // This call passes through the File1 prefix too; CopyFor(string) ignores paths inside
            // the cache folder, so the copy loads unchanged.
            var bundle = AssetBundle.LoadFromFile(copy);
            if (bundle == null)
            {
                // A copy that exists but won't load falls back to the caller's own source; the
                // copy file stays in place.
                _log.LogWarning("Asset bundle copy " + Path.GetFileName(copy) + " didn't load; using the mod's own bundle.");
                return true;
            }
            LoadedFromCopy++;
            __result = bundle;
            return false;
        }

        static bool ReplaceAsync(string copy, ref AssetBundleCreateRequest __result)
        {
            if (copy == null) return true;
            var request = AssetBundle.LoadFromFileAsync(copy);
            // Only a null request falls back; how the load itself turns out reaches the caller
            // through the returned request.
            if (request == null) return true;
            LoadedFromCopy++;
            __result = request;
            return false;
        }

        static void Redirect(ref string path)
        {
            var copy = CopyFor(path);
            if (copy == null) return;
            LoadedFromCopy++;
            path = copy;
        }

        /// <summary>
        /// The fast-loading copy for these bytes, if there is one ready. An ordinary asset bundle is untouched.
        /// </summary>
        static string CopyFor(byte[] binary)
        {
            // Arrays below the size floor return before any stream is made; the read-only
            // MemoryStream is seekable, so CopyFor(Stream) accepts it.
            if (binary == null || binary.Length < MinBundleBytes) return null;
            using (var stream = new MemoryStream(binary, false)) return CopyFor(stream);
        }

        /// <summary>
        /// The fast-loading copy for the rest of the stream, if there is one ready; otherwise the bytes are
        /// written out once and converted in the background.
        /// </summary>
        static string CopyFor(Stream stream)
        {
            try
            {
                // Seeking is required because the key is read from both ends and the position must
                // be put back for Unity's loader.
                if (stream == null || !stream.CanRead || !stream.CanSeek) return null;
                long start = stream.Position;
                // Only bytes from the current position on count as the bundle, e.g. Position 100
                // in a 1,000,100-byte stream gives length 1,000,000.
                long length = stream.Length - start;
                if (length < MinBundleBytes) return null;

                string key;
                // The position is restored even if hashing throws, since the caller's load reads
                // from it.
                try { key = SolidLzmaKey(stream, start, length); }
                finally { stream.Position = start; }
                if (key == null) return null;

                var copy = Ready(key);
                // Converting.Add both tests and records the key, so a second load of the same
                // bundle before its copy is ready neither rewrites the .src file nor starts
                // another conversion.
                if (copy == null && Converting.Add(key))
                {
                    // Unity converts from a file, so the bytes are written out first.
                    var source = Path.Combine(_dir, key + ".src");
                    try
                    {
                        // CopyTo writes from the restored start, so the .src file holds just the
                        // bundle's bytes.
                        using (var output = File.Create(source))
                            stream.CopyTo(output);
                    }
                    finally { stream.Position = start; }
                    StartConversion(key, source, true);
                }
                // Null whenever the conversion was just started, so this load uses the original
                // bytes.
                return copy;
            }
            catch (Exception ex)
            {
                // Any failure, in hashing or writing, falls back to the normal load rather than
                // failing it.
                _log.LogWarning("Asset bundle cache: " + ex.GetType().Name + ": " + ex.Message + "; using the usual load.");
                return null;
            }
        }

        /// <summary>
        /// For a bundle that's already a file; its key is only worked out again when the file has changed.
        /// </summary>
        static string CopyFor(string path)
        {
            try
            {
                // The copies themselves are loaded through the same methods; they're left alone.
                if (string.IsNullOrEmpty(path) || path.StartsWith(_dir, StringComparison.OrdinalIgnoreCase)) return null;
                var info = new FileInfo(path);
                if (!info.Exists || info.Length < MinBundleBytes) return null;

                FileKey file;
                // The key is recomputed when the path is new or its length or last write time
                // differs from the stored entry.
                if (!FileKeys.TryGetValue(path, out file) || file.Length != info.Length || file.Written != info.LastWriteTimeUtc)
                {
                    file = new FileKey { Length = info.Length, Written = info.LastWriteTimeUtc };
                    // Shared read, write and delete access keeps this open from blocking others
                    // using the mod's file.
                    using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        file.Key = SolidLzmaKey(stream, 0, info.Length);
                    FileKeys[path] = file;
                }
                if (file.Key == null) return null;

                var copy = Ready(file.Key);
                // The mod's own file is the conversion source, so it is passed with deleteSource
                // false.
                if (copy == null && Converting.Add(file.Key)) StartConversion(file.Key, path, false);
                return copy;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Asset bundle cache: " + ex.GetType().Name + ": " + ex.Message + "; using the usual load.");
                return null;
            }
        }

        static string Ready(string key)
        {
            var copy = Path.Combine(_dir, key + Extension);
            if (!File.Exists(copy)) return null;
            // Marks the copy as used, so the clean-up keeps it.
            try { File.SetLastWriteTimeUtc(copy, DateTime.UtcNow); } catch { }
            return copy;
        }

        /// <summary>
        /// Recompresses source into a .tmp file with Unity's LZ4 runtime compression at low thread
        /// priority, renaming it to the .lz4bundle name only on success, so Ready never sees a
        /// half-written copy. The completion callback removes the temp file and, for written-out
        /// streams, the .src file, whether or not the conversion worked.
        /// </summary>
        static void StartConversion(string key, string source, bool deleteSource)
        {
            var temp = Path.Combine(_dir, key + ".tmp");
            var copy = Path.Combine(_dir, key + Extension);
            // Counted in decimal megabytes, whether or not the conversion then starts.
            SourceMegabytes += new FileInfo(source).Length / 1e6;
            var op = AssetBundle.RecompressAssetBundleAsync(source, temp, BuildCompression.LZ4Runtime, 0, ThreadPriority.Low);
            if (op == null)
            {
                if (deleteSource) TryDelete(source);
                Failed++;
                return;
            }
            Queued++;
            // Runs when Unity reports the operation finished; both op.success and the temp file's
            // presence are needed before the move.
            op.completed += _ =>
            {
                try
                {
                    if (op.success && File.Exists(temp))
                    {
                        // A failing move is logged by the catch below, and the finally still
                        // removes the temp file.
                        File.Move(temp, copy);
                        Converted++;
                        _log.LogInfo(string.Format("Asset bundle {0}: fast-loading copy ready ({1:F1} MB), used from the next load.",
                            Path.GetFileName(source), new FileInfo(copy).Length / 1e6));
                    }
                    else
                    {
                        Failed++;
                        _log.LogWarning("Asset bundle " + Path.GetFileName(source) + ": conversion failed (" + op.humanReadableResult + "); it keeps loading the usual way.");
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning("Asset bundle " + key + ": " + ex.Message);
                }
                finally
                {
                    if (deleteSource) TryDelete(source);
                    TryDelete(temp);
                }
            };
        }

        /// <summary>
        /// None when the bundle has no LZMA-compressed block. Otherwise a key from the bundle's length, the Unity
        /// version, the bundle's head and its last megabyte, so a later game build doesn't reuse an old copy.
        /// </summary>
        static string SolidLzmaKey(Stream stream, long start, long length)
        {
            // Up to 64 KB from start; the header, and the block table when small enough, are read
            // from this buffer.
            var head = new byte[(int)Math.Min(length, 64 * 1024)];
            ReadFully(stream, head, head.Length);
            // Non-UnityFS data, or a bundle with no LZMA block, yields null, so no copy is made.
            if (!IsLzmaBundle(stream, start, length, head)) return null;

            var version = Encoding.UTF8.GetBytes(Application.unityVersion);
            // FNV-1a order: each byte is xored in, then the hash multiplied; the Unity version
            // goes first so a new engine build yields new keys.
            var hash = Fnv(14695981039346656037UL, version, version.Length);
            // Only the first 4 KB of the head is hashed.
            hash = Fnv(hash, head, Math.Min(head.Length, 4096));

            var end = new byte[(int)Math.Min(length, TailBytes)];
            // Seeks to the last end.Length bytes, e.g. a 5,242,880-byte bundle at start 0 is
            // hashed from byte 4,194,304 to its end.
            stream.Position = start + length - end.Length;
            ReadFully(stream, end, end.Length);
            hash = Fnv(hash, end, end.Length);
            // Length and hash in lower-case hex, e.g. a 5,242,880-byte bundle gives 500000-
            // followed by 16 hex digits.
            return string.Format(CultureInfo.InvariantCulture, "{0:x}-{1:x16}", length, hash);
        }

        /// <summary>
        /// Reads the UnityFS header from head: signature, format number, two strings, an 8-byte
        /// size, the table's compressed and uncompressed sizes and flags, all integers big-endian.
        /// It then loads the table, decodes it if needed, and reports whether any entry's low six
        /// flag bits equal 1.
        /// </summary>
        static bool IsLzmaBundle(Stream stream, long start, long length, byte[] head)
        {
            var position = 0;
            if (head.Length < 64 || ReadCString(head, ref position) != "UnityFS") return false;
            var format = ReadU32(head, ref position);
            ReadCString(head, ref position);
            ReadCString(head, ref position);
            position += 8; // bundle size
            var compressed = (int)ReadU32(head, ref position);
            var uncompressed = (int)ReadU32(head, ref position);
            var flags = ReadU32(head, ref position);
            // From format 7 the table starts on a 16-byte boundary, e.g. position 45 rounds up to
            // 48.
            if (format >= 7) position = (position + 15) / 16 * 16;
            // Rejects tables that claim more bytes than the bundle has or expand past 64 MB,
            // before either size is used to allocate.
            if (compressed <= 0 || uncompressed <= 0 || compressed > length || uncompressed > 64 * 1024 * 1024) return false;

            var block = new byte[compressed];
            // With flag 0x80 set the table sits at the end of the bundle; otherwise right after
            // the header, copied from head when it fits there.
            if ((flags & 0x80) != 0)
            {
                stream.Position = start + length - compressed;
                ReadFully(stream, block, compressed);
            }
            else if (position + compressed <= head.Length)
                Buffer.BlockCopy(head, position, block, 0, compressed);
            else
            {
                stream.Position = start + position;
                ReadFully(stream, block, compressed);
            }

            // The low six flag bits pick the table's compression: 0 is used as is, 2 and 3 are
            // LZ4-decoded, anything else gives false.
            switch (flags & 0x3f)
            {
                case 0: break;
                case 2:
                case 3: block = Lz4Block(block, uncompressed); break;
                default: return false;
            }

            // Skips 16 bytes to the big-endian entry count; each entry is 10 bytes with its flags
            // in the last two, so count entries need 20 + count * 10 bytes.
            var p = 16;
            var count = ReadI32BE(block, p); p += 4;
            if (count <= 0 || 20 + count * 10 > block.Length) return false;
            var hasLzmaBlock = false;
            for (var i = 0; i < count; i++, p += 10)
                if ((((block[p + 8] << 8) | block[p + 9]) & 0x3f) == 1) { hasLzmaBlock = true; break; }
            return hasLzmaBlock;
        }

        /// <summary>
        /// Decodes an LZ4 block into size bytes: a token's high nibble is the literal length and
        /// its low nibble the match length minus 4, each 15 extended by following bytes until one
        /// is below 255. E.g. token 0x32 copies 3 literals, then a 6-byte match from back bytes
        /// earlier. Decoding stops once input or output is used up.
        /// </summary>
        static byte[] Lz4Block(byte[] src, int size)
        {
            var dst = new byte[size];
            int s = 0, d = 0;
            while (s < src.Length && d < size)
            {
                var token = src[s++];
                int literal = token >> 4;
                if (literal == 15) { int b; do { b = src[s++]; literal += b; } while (b == 255); }
                Buffer.BlockCopy(src, s, dst, d, literal);
                s += literal; d += literal;
                if (s >= src.Length || d >= size) break;
                int back = src[s] | src[s + 1] << 8;
                s += 2;
                int match = token & 15;
                if (match == 15) { int b; do { b = src[s++]; match += b; } while (b == 255); }
                match += 4;
                // Copied one byte at a time so a match may overlap its own output, e.g. back 1
                // repeats the last byte match times.
                for (var i = 0; i < match; i++) { dst[d] = dst[d - back]; d++; }
            }
            return dst;
        }

        static ulong Fnv(ulong hash, byte[] data, int count)
        {
            for (var i = 0; i < count; i++) unchecked
                {
                    hash ^= data[i];
                    hash *= 1099511628211;
                }
            return hash;
        }

        /// <summary>
        /// Reads ASCII up to a zero byte and moves i past the terminator; at the end of b it stops
        /// without one.
        /// </summary>
        static string ReadCString(byte[] b, ref int i)
        {
            var start = i;
            while (i < b.Length && b[i] != 0) i++;
            var text = Encoding.ASCII.GetString(b, start, i - start);
            i++;
            return text;
        }

        /// <summary>
        /// Big-endian, as the header parsing above expects.
        /// </summary>
        static uint ReadU32(byte[] b, ref int i)
        {
            uint value = (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
            i += 4;
            return value;
        }

        static int ReadI32BE(byte[] b, int i)
        {
            return b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
        }

        static void ReadFully(Stream s, byte[] buffer, int count)
        {
            var done = 0;
            while (done < count)
            {
                var read = s.Read(buffer, done, count - done);
                // A stream that ends early throws, which the CopyFor overloads catch and turn into
                // a normal load.
                if (read <= 0) throw new EndOfStreamException();
                done += read;
            }
        }

        /// <summary>
        /// Deletes .src and .tmp files left by an interrupted run, and copies not written for 30
        /// days; Ready refreshes that time on every use.
        /// </summary>
        static void CleanUp()
        {
            foreach (var file in Directory.GetFiles(_dir))
            {
                if (file.EndsWith(".src") || file.EndsWith(".tmp")) TryDelete(file);
                else if (file.EndsWith(Extension) && File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-30)) TryDelete(file);
            }
        }

        /// <summary>
        /// Errors are swallowed, so a locked or missing file never stops a load or the cleanup.
        /// </summary>
        static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
