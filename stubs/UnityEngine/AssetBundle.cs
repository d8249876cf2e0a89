// Stand-in for Unity's asset bundles (AssetBundle, AssetBundleCreateRequest, AssetBundleRecompressOperation, AsyncOperation, BuildCompression, ThreadPriority).
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public enum ThreadPriority
    {
        Low = 0,
    }

    public struct BuildCompression
    {
        // The compression written into every data block: 0 none, 1 LZMA, 2 LZ4, 3 LZ4HC.
        internal int Blocks;

        public static readonly BuildCompression LZ4Runtime = new BuildCompression { Blocks = 2 };
    }

    public class AsyncOperation
    {
        Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }

        /// <summary>As in Unity, a handler added after the operation is done is called at once.</summary>
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove { _completed -= value; }
        }

        internal void Complete()
        {
            isDone = true;
            Action<AsyncOperation> handlers = _completed;
            _completed = null;
            handlers?.Invoke(this);
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRecompressOperation : AsyncOperation
    {
        public bool success { get; internal set; }
        public string humanReadableResult { get; internal set; }
    }

    /// <summary>
    /// Reads and writes the UnityFS layout that BundleCacheFix reads: "UnityFS\0", a big-endian format number, two
    /// version strings, the total size (8 bytes), the block info's stored and plain sizes and the flags (4 bytes
    /// each), then from format 7 on zeros up to a multiple of 16. The block info is stored raw (flags &amp; 0x3f = 0)
    /// or LZ4 (2, 3), after the header or, with flag 0x80, at the end of the file. It holds a 16-byte hash, a block
    /// count, 10 bytes per block (plain size, stored size, flags whose low 6 bits are the block's compression: 0
    /// none, 1 LZMA, 2 LZ4, 3 LZ4HC) and its files (a count, then per file an 8-byte offset and size into the unpacked
    /// blocks, 4-byte flags and a path). The blocks' bytes follow the block info (or the header).
    /// Loading does what costs time in Unity: every LZMA block is unpacked whole, counted in LzmaBlocksUnpacked.
    /// All operations finish before they return. Checksums are not kept, so a crc is not checked.
    /// </summary>
    public class AssetBundle : Object
    {
        /// <summary>Not Unity's: LZMA blocks unpacked whole by the loads so far.</summary>
        public static int LzmaBlocksUnpacked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path) => FromFile(path, 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc) => FromFile(path, 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromFile(string path, uint crc, ulong offset) => FromFile(path, offset);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => Request(FromFile(path, 0));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc) => Request(FromFile(path, 0));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromFileAsync(string path, uint crc, ulong offset) =>
            Request(FromFile(path, offset));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary) => Open(binary, "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromMemory(byte[] binary, uint crc) => Open(binary, "");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary) => Request(Open(binary, ""));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromMemoryAsync(byte[] binary, uint crc) => Request(Open(binary, ""));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream) => FromStream(stream);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream, uint crc) => FromStream(stream);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundle LoadFromStream(Stream stream, uint crc, uint managedReadBufferSize) => FromStream(stream);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream) => Request(FromStream(stream));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc) => Request(FromStream(stream));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleCreateRequest LoadFromStreamAsync(Stream stream, uint crc, uint managedReadBufferSize) =>
            Request(FromStream(stream));

        /// <summary>Writes the bundle at inputPath to outputPath with every block's compression set to method's.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AssetBundleRecompressOperation RecompressAssetBundleAsync(string inputPath, string outputPath,
            BuildCompression method, uint expectedCRC = 0, ThreadPriority priority = ThreadPriority.Low)
        {
            var op = new AssetBundleRecompressOperation();
            Archive archive = File.Exists(inputPath) ? Archive.Read(File.ReadAllBytes(inputPath), 0) : null;
            if (archive == null)
                op.humanReadableResult = "Recompression failed: " + inputPath + " is not a valid asset bundle";
            else
            {
                for (int i = 0; i < archive.Flags.Length; i++)
                    archive.Flags[i] = (ushort)(archive.Flags[i] & ~0x3f | method.Blocks);
                try
                {
                    File.WriteAllBytes(outputPath, archive.Write());
                    op.success = true;
                    op.humanReadableResult = "Success";
                }
                catch (Exception e)
                {
                    op.humanReadableResult = "Recompression failed: could not write " + outputPath + ": " + e.Message;
                }
            }
            op.Complete();
            return op;
        }

        static AssetBundleCreateRequest Request(AssetBundle bundle)
        {
            var request = new AssetBundleCreateRequest { assetBundle = bundle };
            request.Complete();
            return request;
        }

        static AssetBundle FromFile(string path, ulong offset)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            byte[] bytes = File.ReadAllBytes(path);
            if (offset > (ulong)bytes.Length) offset = (ulong)bytes.Length;
            var rest = new byte[bytes.Length - (int)offset];
            Buffer.BlockCopy(bytes, (int)offset, rest, 0, rest.Length);
            return Open(rest, Path.GetFileName(path));
        }

        // Reads from the stream's position to its end.
        static AssetBundle FromStream(Stream stream)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return Open(bytes.ToArray(), "");
        }

        static AssetBundle Open(byte[] bytes, string name)
        {
            Archive archive = bytes == null ? null : Archive.Read(bytes, 0);
            if (archive == null)
            {
                Debug.LogError("Unable to read header from archive file: " + name);
                return null;
            }
            foreach (ushort flags in archive.Flags)
                if ((flags & 0x3f) == 1) LzmaBlocksUnpacked++;
            return new AssetBundle { name = name, _assets = archive.Files() };
        }

        sealed class Archive
        {
            uint _format;
            string _version, _revision;
            byte[] _hash, _data;
            int[] _plain, _stored;
            public ushort[] Flags;

            // Null for anything that isn't a whole bundle in this layout.
            public static Archive Read(byte[] b, int p)
            {
                try
                {
                    int start = p;
                    if (Text(b, ref p) != "UnityFS") return null;
                    var a = new Archive { _format = U32(b, ref p), _version = Text(b, ref p), _revision = Text(b, ref p) };
                    p += 8;
                    int stored = (int)U32(b, ref p), plain = (int)U32(b, ref p);
                    uint flags = U32(b, ref p);
                    if (a._format >= 7) p = start + (p - start + 15) / 16 * 16;
                    bool atEnd = (flags & 0x80) != 0;
                    int infoAt = atEnd ? b.Length - stored : p;
                    var info = new byte[stored];
                    Buffer.BlockCopy(b, infoAt, info, 0, stored);
                    if ((flags & 0x3f) == 2 || (flags & 0x3f) == 3) info = Lz4.Decode(info, plain);
                    else if ((flags & 0x3f) != 0) return null;

                    int q = 0;
                    a._hash = new byte[16];
                    Buffer.BlockCopy(info, 0, a._hash, 0, 16);
                    q += 16;
                    int count = (int)U32(info, ref q);
                    a._plain = new int[count];
                    a._stored = new int[count];
                    a.Flags = new ushort[count];
                    int total = 0;
                    for (int i = 0; i < count; i++)
                    {
                        a._plain[i] = (int)U32(info, ref q);
                        a._stored[i] = (int)U32(info, ref q);
                        a.Flags[i] = (ushort)(info[q] << 8 | info[q + 1]);
                        q += 2;
                        total += a._stored[i];
                    }
                    a._data = new byte[total];
                    Buffer.BlockCopy(b, atEnd ? p : infoAt + stored, a._data, 0, total);
                    a._nodes = new (long, long, uint, string)[(int)U32(info, ref q)];
                    for (int i = 0; i < a._nodes.Length; i++)
                        a._nodes[i] = ((long)U32(info, ref q) << 32 | U32(info, ref q),
                            (long)U32(info, ref q) << 32 | U32(info, ref q), U32(info, ref q), Text(info, ref q));
                    return a;
                }
                catch (ArgumentException) { return null; }
                catch (IndexOutOfRangeException) { return null; }
                catch (OverflowException) { return null; }
            }

            // The block info goes after the header, LZ4-compressed.
            public byte[] Write()
            {
                var info = new MemoryStream();
                info.Write(_hash, 0, 16);
                Put32(info, (uint)Flags.Length);
                for (int i = 0; i < Flags.Length; i++)
                {
                    Put32(info, (uint)_plain[i]);
                    Put32(info, (uint)_stored[i]);
                    info.WriteByte((byte)(Flags[i] >> 8));
                    info.WriteByte((byte)Flags[i]);
                }
                Put32(info, (uint)_nodes.Length);
                foreach ((long offset, long length, uint flags, string path) in _nodes)
                {
                    Put32(info, (uint)(offset >> 32));
                    Put32(info, (uint)offset);
                    Put32(info, (uint)(length >> 32));
                    Put32(info, (uint)length);
                    Put32(info, flags);
                    PutText(info, path);
                }
                byte[] plain = info.ToArray(), stored = Lz4.Encode(plain);

                var head = new MemoryStream();
                PutText(head, "UnityFS");
                Put32(head, _format);
                PutText(head, _version);
                PutText(head, _revision);
                long sizeAt = head.Position;
                head.Position += 8;
                Put32(head, (uint)stored.Length);
                Put32(head, (uint)plain.Length);
                Put32(head, 0x40 | 2);
                if (_format >= 7)
                {
                    head.Position = (head.Position + 15) / 16 * 16;
                    head.SetLength(head.Position);
                }
                head.Write(stored, 0, stored.Length);
                head.Write(_data, 0, _data.Length);
                long size = head.Length;
                head.Position = sizeAt;
                Put32(head, (uint)(size >> 32));
                Put32(head, (uint)size);
                return head.ToArray();
            }

            static string Text(byte[] b, ref int p)
            {
                int end = Array.IndexOf(b, (byte)0, p);
                if (end < 0) throw new IndexOutOfRangeException();
                string text = Encoding.ASCII.GetString(b, p, end - p);
                p = end + 1;
                return text;
            }

            static uint U32(byte[] b, ref int p)
            {
                uint value = (uint)b[p] << 24 | (uint)b[p + 1] << 16 | (uint)b[p + 2] << 8 | b[p + 3];
                p += 4;
                return value;
            }

            static void PutText(Stream s, string text)
            {
                byte[] bytes = Encoding.ASCII.GetBytes(text);
                s.Write(bytes, 0, bytes.Length);
                s.WriteByte(0);
            }

            static void Put32(Stream s, uint value)
            {
                s.WriteByte((byte)(value >> 24));
                s.WriteByte((byte)(value >> 16));
                s.WriteByte((byte)(value >> 8));
                s.WriteByte((byte)value);
            }

            // The files the block info lists (offset and size in the unpacked data, flags, path).
            (long Offset, long Size, uint Flags, string Path)[] _nodes;

            // Each listed file's path and its bytes as text; the blocks are kept as their plain bytes.
            public System.Collections.Generic.Dictionary<string, string> Files()
            {
                var files = new System.Collections.Generic.Dictionary<string, string>();
                foreach (var node in _nodes)
                    files[node.Path] = Encoding.UTF8.GetString(_data, (int)node.Offset, (int)node.Size);
                return files;
            }
        }

        static class Lz4
        {
            // One sequence of literals only: valid LZ4 that any decoder reads.
            public static byte[] Encode(byte[] plain)
            {
                var output = new MemoryStream();
                int length = plain.Length;
                output.WriteByte((byte)(Math.Min(length, 15) << 4));
                if (length >= 15)
                {
                    int more = length - 15;
                    for (; more >= 255; more -= 255) output.WriteByte(255);
                    output.WriteByte((byte)more);
                }
                output.Write(plain, 0, length);
                return output.ToArray();
            }

            public static byte[] Decode(byte[] input, int size)
            {
                var output = new byte[size];
                int i = 0, o = 0;
                while (i < input.Length)
                {
                    int token = input[i++];
                    int literals = Length(input, ref i, token >> 4);
                    Buffer.BlockCopy(input, i, output, o, literals);
                    i += literals;
                    o += literals;
                    if (i >= input.Length) break;
                    int distance = input[i] | input[i + 1] << 8;
                    i += 2;
                    int match = Length(input, ref i, token & 15) + 4;
                    for (int k = 0; k < match; k++, o++) output[o] = output[o - distance];
                }
                return output;
            }

            static int Length(byte[] input, ref int i, int nibble)
            {
                if (nibble < 15) return nibble;
                int extra;
                do { extra = input[i++]; nibble += extra; } while (extra == 255);
                return nibble;
            }
        }

        System.Collections.Generic.Dictionary<string, string> _assets;

        /// <summary>The names of the bundle's assets: here the paths of the files its block info lists.</summary>
        public string[] GetAllAssetNames() => new System.Collections.Generic.List<string>(_assets.Keys).ToArray();

        /// <summary>A TextAsset holding the named file's bytes; null for another type or an unknown name.</summary>
        public T LoadAsset<T>(string name) where T : Object =>
            _assets.TryGetValue(name, out string text) ? new TextAsset(text) as T : null;
    }
}
