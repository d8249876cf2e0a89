/*
 * Checks a cache that keeps an LZ4 copy of each large LZMA-compressed asset bundle under
 * BepInEx/cache/ValPerfPatcher/bundles and loads that copy from the next load on. Bundle builds a
 * minimal UnityFS file in memory and Write puts it in the game folder under a fresh name.
 * AssetBundle.LzmaBlocksUnpacked counts LZMA blocks actually unpacked, so a load served from the
 * copy adds nothing. The tests cover every loader, the bundles left alone, and a second launch of
 * a separate game folder that reuses copies and deletes stale ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class BundleCacheFixTests
    {
        readonly Game _game;

        public BundleCacheFixTests(Game game) => _game = game;

        /// <summary>
        /// Copy folder under a given BepInEx root; the last test passes a root of its own.
        /// </summary>
        static string Cache(string bepInEx) => Path.Combine(bepInEx, "cache", "ValPerfPatcher", "bundles");

        /// <summary>
        /// Counts copies in the shared BepInEx root.
        /// </summary>
        static int Copies() => Directory.GetFiles(Cache(Paths.BepInExRootPath), "*.lz4bundle").Length;

        /// <summary>
        /// A UnityFS bundle (format 6, block info stored raw after the header) of the given length: one block
        /// compressed as given (1 LZMA, 2 LZ4) holding the file assets/text.txt with the text, then zeros.
        /// </summary>
        static byte[] Bundle(string text, int length = 300_000, byte compression = 1)
        {
            byte[] asset = Encoding.UTF8.GetBytes(text);
            const string name = "assets/text.txt";
            // The header takes 50 bytes: "UnityFS" with its NUL 8, format 4, version strings 6 and
            // 12, total size 8, then three 4-byte fields. The block info is 16 hash bytes, a
            // 4-byte block count, 10 bytes per block, a 4-byte node count, 20 bytes per node and
            // the name with its NUL: 16+4+10+4+20+16 = 70. With length 300,000, data = 300,000 -
            // 50 - 70 = 299,880, so the file has exactly the length asked for.
            int info = 16 + 4 + 10 + 4 + 20 + name.Length + 1, data = length - 50 - info;
            var b = new List<byte>();
            void Text(string s) => b.AddRange(Encoding.ASCII.GetBytes(s + "\0"));
            // Big-endian, as UnityFS stores its numbers.
            void U32(int v) => b.AddRange(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
            // Total size as 8 bytes with the high half 0, both info sizes equal because the info
            // is stored raw, then flags 0.
            Text("UnityFS"); U32(6); Text("5.x.x"); Text("2022.3.62f2"); U32(0); U32(length); U32(info); U32(info); U32(0);
            // One block whose stored and unpacked sizes are equal, with the compression in the low
            // byte of its flags.
            b.AddRange(new byte[16]); U32(1); U32(data); U32(data); b.Add(0); b.Add(compression);
            // One node at offset 0 with the asset's size and flags 0, then its path.
            U32(1); U32(0); U32(0); U32(0); U32(asset.Length); U32(0); Text(name);
            b.AddRange(asset);
            b.AddRange(new byte[data - asset.Length]);
            return b.ToArray();
        }

        static string Write(byte[] bytes)
        {
            // A new name per call, so no earlier copy or load of the same path affects a test.
            string path = Path.Combine(Paths.GameRootPath, Guid.NewGuid().ToString("N") + ".bundle");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static string Text(AssetBundle bundle) => bundle.LoadAsset<TextAsset>("assets/text.txt").text;

        [Fact]
        public void SecondLoadOfAnLzmaBundleUsesItsLz4CopyWithTheSameAssets()
        {
            string path = Write(Bundle("Axe"));
            int unpacked = AssetBundle.LzmaBlocksUnpacked;
            AssetBundle first = AssetBundle.LoadFromFile(path);
            AssetBundle second = AssetBundle.LoadFromFile(path);
            // Only the first load unpacks; the second reads the LZ4 copy.
            Assert.Equal(1, AssetBundle.LzmaBlocksUnpacked - unpacked);
            Assert.Equal(first.GetAllAssetNames(), second.GetAllAssetNames());
            Assert.Equal("Axe", Text(second));
            // 300,000 bytes shows as 0.3 MB.
            Assert.Contains("] Asset bundle " + Path.GetFileName(path) + ": fast-loading copy ready (0.3 MB), used from the next load.", _game.Log);
        }

        [Fact]
        public void EveryLoaderUsesTheCopyUnlessGivenACrcOrAnOffset()
        {
            byte[] bytes = Bundle("Bow");
            // offset holds the same bundle after 16 zero bytes, for the loaders given an offset.
            string path = Write(bytes), offset = Write(new byte[16].Concat(bytes).ToArray());
            // The first load, from memory, queues the copy.
            AssetBundle.LoadFromMemory(bytes);
            int unpacked = AssetBundle.LzmaBlocksUnpacked;
            // A CRC or offset of 0 counts as none, so all of these take the copy.
            Func<AssetBundle>[] fast =
            {
                () => AssetBundle.LoadFromFile(path), () => AssetBundle.LoadFromFile(path, 0), () => AssetBundle.LoadFromFile(path, 0, 0),
                () => AssetBundle.LoadFromFileAsync(path).assetBundle, () => AssetBundle.LoadFromFileAsync(path, 0).assetBundle,
                () => AssetBundle.LoadFromFileAsync(path, 0, 0).assetBundle,
                () => AssetBundle.LoadFromMemory(bytes), () => AssetBundle.LoadFromMemory(bytes, 0),
                () => AssetBundle.LoadFromMemoryAsync(bytes).assetBundle, () => AssetBundle.LoadFromMemoryAsync(bytes, 0).assetBundle,
                () => AssetBundle.LoadFromStream(new MemoryStream(bytes)), () => AssetBundle.LoadFromStream(new MemoryStream(bytes), 0),
                () => AssetBundle.LoadFromStream(new MemoryStream(bytes), 0, 0),
                () => AssetBundle.LoadFromStreamAsync(new MemoryStream(bytes)).assetBundle,
                () => AssetBundle.LoadFromStreamAsync(new MemoryStream(bytes), 0).assetBundle,
                () => AssetBundle.LoadFromStreamAsync(new MemoryStream(bytes), 0, 0).assetBundle,
            };
            // A nonzero CRC (7) or offset (16) sends each load to the original bundle, one LZMA
            // block apiece.
            Func<AssetBundle>[] own =
            {
                () => AssetBundle.LoadFromFile(path, 7), () => AssetBundle.LoadFromFile(offset, 0, 16),
                () => AssetBundle.LoadFromFileAsync(path, 7).assetBundle, () => AssetBundle.LoadFromFileAsync(offset, 0, 16).assetBundle,
                () => AssetBundle.LoadFromMemory(bytes, 7), () => AssetBundle.LoadFromMemoryAsync(bytes, 7).assetBundle,
                () => AssetBundle.LoadFromStream(new MemoryStream(bytes), 7), () => AssetBundle.LoadFromStream(new MemoryStream(bytes), 7, 0),
                () => AssetBundle.LoadFromStreamAsync(new MemoryStream(bytes), 7).assetBundle,
                () => AssetBundle.LoadFromStreamAsync(new MemoryStream(bytes), 7, 0).assetBundle,
            };
            Assert.All(fast, load => Assert.Equal("Bow", Text(load())));
            Assert.Equal(unpacked, AssetBundle.LzmaBlocksUnpacked);
            Assert.All(own, load => Assert.Equal("Bow", Text(load())));
            // Ten such loads, ten unpacked blocks.
            Assert.Equal(unpacked + own.Length, AssetBundle.LzmaBlocksUnpacked);
        }

        [Fact]
        public void SmallFastPlainOrMissingBundlesAreLeftAlone()
        {
            int copies = Copies();
            // 200,000 bytes is too small for a copy where 300,000 gets one, and compression 2 is
            // already LZ4.
            string small = Write(Bundle("Small", 200_000)), lz4 = Write(Bundle("Lz4", compression: 2));
            string plain = Write(new byte[300_000]);
            // Two rounds, so a second load would show any copy the first made.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("Small", Text(AssetBundle.LoadFromFile(small)));
                Assert.Equal("Lz4", Text(AssetBundle.LoadFromFile(lz4)));
                // Zeros are not a bundle; this, a missing file and null bytes load nothing and do
                // not throw.
                Assert.Null(AssetBundle.LoadFromFile(plain));
                Assert.Null(AssetBundle.LoadFromFile(plain + ".missing"));
                Assert.Null(AssetBundle.LoadFromMemory(null));
            }
            Assert.Equal(copies, Copies());
        }

        [Fact]
        public void ASecondStartLoadsTheCopyAndCopiesUnusedFor30DaysAreDeleted()
        {
            // A separate game folder whose cache starts with a 31-day-old copy, a 29-day-old copy
            // and a .src file.
            string root = Game.NewGameFolder(), cache = Cache(Path.Combine(root, "BepInEx"));
            File.WriteAllBytes(Path.Combine(root, "BepInEx", "plugins", "AssetBundleMod", "ships.bundle"), Bundle("Ship"));
            Directory.CreateDirectory(cache);
            string[] files = { "1-old.lz4bundle", "2-recent.lz4bundle", "3-left.src" };
            foreach (string file in files) File.WriteAllText(Path.Combine(cache, file), "");
            File.SetLastWriteTimeUtc(Path.Combine(cache, files[0]), DateTime.UtcNow.AddDays(-31));
            File.SetLastWriteTimeUtc(Path.Combine(cache, files[1]), DateTime.UtcNow.AddDays(-29));

            // First launch: the mod's bundle has no copy yet, so it is queued for conversion.
            Assert.Contains("] Mod asset bundles: keep a fast-loading copy: applied (0 loaded from the fast copy so far, "
                + "1 being converted for the next launch (0 MB)).", Game.RunHost(root));
            // Only the 29-day-old copy is left; the 31-day-old one is past 30 days and the .src
            // file is gone too.
            Assert.Equal(new[] { false, true, false }, files.Select(f => File.Exists(Path.Combine(cache, f))));
            // The second launch loads the copy made by the first.
            Assert.Contains("] Mod asset bundles: keep a fast-loading copy: applied (1 loaded from the fast copy so far).", Game.RunHost(root));
        }
    }
}
