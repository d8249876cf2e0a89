/*
 * Moves the GZip packing of the minimap, for character saves started by the save timer or an RPC,
 * off the game's thread. SavePrefix copies the explored bits and saved pins into a Snapshot,
 * starts Pack on a worker task and cancels the game's save. UpdatePostfix, each frame, waits for
 * the Job to finish and then calls SavePlayerProfile again with _replayBytes set, so MapDataPrefix
 * hands the finished bytes to GetMapData. A generation counter discards packs overtaken by a save
 * the game did itself, and an unchanged map replays the last bytes without packing. Apply first
 * checks the game's IL, so a changed format leaves the game unpatched.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using UnityEngine;

namespace ValPerfPatcher
{
    // Moves the packing of the map for the timed character save off the game's thread.
    // The map is copied on the game's thread. Compressing and checking it happen on another thread.
    // The game's own save then only takes the finished bytes, which match what the game's GetMapData writes.
    internal static class MapSaveFix
    {
        private static ManualLogSource _log;
        /// <summary>
        /// Accessors for Minimap's private explored bit arrays and pin list, made in Apply only
        /// after the field types were checked.
        /// </summary>
        private static AccessTools.FieldRef<Minimap, BitArray> _explored;
        private static AccessTools.FieldRef<Minimap, BitArray> _exploredOthers;
        private static AccessTools.FieldRef<Minimap, List<Minimap.PinData>> _pins;

        /// <summary>
        /// The game's GetMapData, and the version number CheckMapFormat reads from its first Write;
        /// Build puts that version in front of the packed bytes.
        /// </summary>
        private static MethodInfo _getMapData;
        private static int _mapVersion;

        /// <summary>
        /// True only while the game's UpdateSaving runs; the TimerEnd finalizer clears it even if
        /// that method throws, so SavePrefix can tell timer saves from others.
        /// </summary>
        private static bool _inTimer;
        /// <summary>
        /// Bumped by every save the game does itself and by Clear. A Job keeps the value from its
        /// start, and UpdatePostfix drops its result when they differ, since a newer save already
        /// wrote the map.
        /// </summary>
        private static int _generation;
        /// <summary>
        /// The one pack in flight, or null; set and cleared on the game's thread only.
        /// </summary>
        private static Job _job;
        /// <summary>
        /// Non-null only while a save is replayed; SavePrefix then lets the save through and
        /// MapDataPrefix returns these bytes.
        /// </summary>
        private static byte[] _replayBytes;

        /// <summary>
        /// Snapshot and bytes of the last successful pack, kept so an unchanged map can be replayed
        /// without packing.
        /// </summary>
        private static Snapshot _last;
        private static byte[] _lastBytes;
        /// <summary>
        /// Reused scratch for the uncompressed payload: a 4-byte size, one byte per cell for each
        /// bit array, then the pins; Build grows it when too small.
        /// </summary>
        private static byte[] _buffer;
        // One per thread, made by Prepare or on first use, so SelfTest never reads back into the
        // buffer of a pack running on another thread.
        [ThreadStatic] private static byte[] _checkBuffer;
        /// <summary>
        /// Snapshots no longer in use, reused by Take so each save does not allocate two new word
        /// arrays.
        /// </summary>
        private static readonly Stack<Snapshot> _spares = new Stack<Snapshot>();

        /// <summary>
        /// Set by Disable and never cleared here, so from then on every save goes the game's way.
        /// </summary>
        private static bool _disabled;
        /// <summary>
        /// The timing line is logged for the first packed save only.
        /// </summary>
        private static bool _reported;

        // Returns an error, or null if the fix was applied.
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            // Each method and field the fix depends on is looked up and its type checked first;
            // any missing piece returns a reason and nothing is patched.
            _getMapData = AccessTools.DeclaredMethod(typeof(Minimap), "GetMapData", Type.EmptyTypes);

            var savePlayerProfile = AccessTools.DeclaredMethod(typeof(Game), "SavePlayerProfile", new Type[] { typeof(bool), typeof(bool) });
            var updateSaving = AccessTools.DeclaredMethod(typeof(Game), "UpdateSaving", new Type[] { typeof(float) });
            var gameUpdate = AccessTools.DeclaredMethod(typeof(Game), "Update", Type.EmptyTypes);
            if (_getMapData == null || _getMapData.ReturnType != typeof(byte[]) || savePlayerProfile == null || updateSaving == null || gameUpdate == null)
                return "the game's character save has changed since this fix was written";

            if (AccessTools.Field(typeof(Minimap), "m_explored")?.FieldType != typeof(BitArray) ||
                AccessTools.Field(typeof(Minimap), "m_exploredOthers")?.FieldType != typeof(BitArray) ||
                AccessTools.Field(typeof(Minimap), "m_pins")?.FieldType != typeof(List<Minimap.PinData>))
                return "the game's map fields have changed since this fix was written";

            // CheckMapFormat also stores _mapVersion; CheckCompression runs only if the format
            // matched.
            var why = CheckMapFormat() ?? CheckCompression();
            if (why != null) return why;

            _explored = AccessTools.FieldRefAccess<Minimap, BitArray>("m_explored");
            _exploredOthers = AccessTools.FieldRefAccess<Minimap, BitArray>("m_exploredOthers");
            _pins = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");

            // Only saves from the save timer or from an RPC are moved. All other saves stay
            // with the game and use what is in the map then.
            harmony.Patch(updateSaving,
                prefix: new HarmonyMethod(typeof(MapSaveFix), nameof(TimerStart)),
                finalizer: new HarmonyMethod(typeof(MapSaveFix), nameof(TimerEnd)));
            // SavePrefix runs first among prefixes on SavePlayerProfile; the finalizer clears
            // _replayBytes even when the save throws.
            harmony.Patch(savePlayerProfile,
                prefix: new HarmonyMethod(typeof(MapSaveFix), nameof(SavePrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(MapSaveFix), nameof(SaveEnd)));
            // MapDataPrefix also runs first, so while bytes are replayed GetMapData returns them
            // instead of computing the map.
            harmony.Patch(_getMapData,
                prefix: new HarmonyMethod(typeof(MapSaveFix), nameof(MapDataPrefix)) { priority = Priority.First });
            // UpdatePostfix collects finished packs each frame, and Clear drops the cached state
            // at shutdown.
            harmony.Patch(gameUpdate, postfix: new HarmonyMethod(typeof(MapSaveFix), nameof(UpdatePostfix)));
            harmony.Patch(AccessTools.Method(typeof(Game), "Shutdown"), postfix: new HarmonyMethod(typeof(MapSaveFix), nameof(Clear)));
            return null;
        }

        // Reads the game's GetMapData, so a change in the format is caught at startup
        // instead of in a broken save.
        private static string CheckMapFormat()
        {
            List<CodeInstruction> il;
            // Reads the unpatched IL, so other patches on GetMapData do not change what is
            // compared.
            try { il = PatchProcessor.GetOriginalInstructions(_getMapData); }
            catch (Exception e) { return "could not read the game's map save (" + e.Message + ")"; }

            var writes = new List<string>();
            var fields = new List<string>();
            int version = -1;
            for (int i = 0; i < il.Count; i++)
            {
                // Each ZPackage Write or WriteCompressed call is recorded, in IL order, as its
                // name and single parameter type, for example Write(Int32).
                if (il[i].operand is MethodInfo m && m.DeclaringType == typeof(ZPackage))
                {
                    if (m.Name == "Write" || m.Name == "WriteCompressed")
                    {
                        var p = m.GetParameters();
                        writes.Add(m.Name + "(" + (p.Length == 1 ? p[0].ParameterType.Name : "?") + ")");
                        // The first Write is the version, and is always a constant.
                        if (writes.Count == 1 && i > 0 && il[i - 1].opcode.Name.StartsWith("ldc.i4"))
                            version = Convert.ToInt32(il[i - 1].opcode == OpCodes.Ldc_I4_8 ? 8 : (il[i - 1].operand ?? -1));
                    }
                }
                // Field loads are kept only for the two explored arrays and any PinData field, so
                // the list ends with the pin fields in the order the game writes them.
                if (il[i].operand is FieldInfo f && (f.DeclaringType == typeof(Minimap.PinData) || f.DeclaringType == typeof(Minimap)))
                    if (f.Name == "m_explored" || f.Name == "m_exploredOthers" || f.DeclaringType == typeof(Minimap.PinData))
                        fields.Add(f.Name);
            }

            // Expected order: version, size, one bool per cell for each array, pin count, then per
            // pin name, position, type, checked, owner and author, then the public position flag
            // and the compressed package; Build lays out its payload in this order.
            var wantWrites = "Write(Int32) Write(Int32) Write(Boolean) Write(Boolean) Write(Int32) Write(String) Write(Vector3) Write(Int32) Write(Boolean) Write(Int64) Write(String) Write(Boolean) WriteCompressed(ZPackage)";
            var wantFields = "m_save m_name m_pos m_type m_checked m_ownerID m_author";
            // m_explored must appear and m_exploredOthers must come after it, matching the order
            // Build puts the two arrays in.
            int explored = fields.IndexOf("m_explored"), others = fields.IndexOf("m_exploredOthers");
            if (string.Join(" ", writes) != wantWrites ||
                string.Join(" ", fields).EndsWith(wantFields) == false ||
                explored < 0 || others < explored || version < 1)
                return "the game's map save format has changed since this fix was written";

            _mapVersion = version;
            return null;
        }

        private static string CheckCompression()
        {
            // WriteCompressed and ReadCompressedPackage must each call exactly one Utils method,
            // Compress and Decompress, and both must construct a GZipStream, so the game's payload
            // is GZip as Build writes it.
            if (!Calls("WriteCompressed", "Compress") || !Calls("ReadCompressedPackage", "Decompress"))
                return "the game's map compression has changed since this fix was written";
            if (!UsesGZip("Compress") || !UsesGZip("Decompress"))
                return "the game's map compression has changed since this fix was written";
            return null;

            bool Calls(string method, string utilsMethod)
            {
                var m = AccessTools.DeclaredMethod(typeof(ZPackage), method);
                if (m == null) return false;
                try
                {
                    // Any failure to read the IL counts as a change.
                    return PatchProcessor.GetOriginalInstructions(m).Select(c => c.operand as MethodInfo).Where(c => c != null && c.DeclaringType == typeof(Utils)).ToList() is var l && l.Count == 1 && l[0].Name == utilsMethod;
                }
                catch { return false; }
            }

            bool UsesGZip(string utilsMethod)
            {
                var m = AccessTools.DeclaredMethod(typeof(Utils), utilsMethod, new Type[] { typeof(byte[]) });
                if (m == null) return false;
                try { return PatchProcessor.GetOriginalInstructions(m).Any(c => c.opcode == OpCodes.Newobj && c.operand is ConstructorInfo k && k.DeclaringType == typeof(GZipStream)); }
                catch { return false; }
            }
        }

        private static void TimerStart() { _inTimer = true; }
        private static void TimerEnd() { _inTimer = false; }

        private static bool SavePrefix(Game __instance, bool setLogoutPoint, bool isFromRpc)
        {
            // Our own replayed save goes through to the game unchanged.
            if (_replayBytes != null) return true;
            // Saves the game does itself, those not from the timer or an RPC and all saves after
            // Disable, bump the generation so any pack started earlier is dropped as stale.
            if (_disabled || !(_inTimer || isFromRpc)) { _generation++; return true; }
            // Memory-only sessions and RPC saves blocked by HardSaveBlock go to the game
            // unchanged, without bumping the generation.
            if (SaveSystem.HasSessionFlag(SaveSystemSessionFlags.MemoryOnly) || (isFromRpc && ZNet.instance != null && ZNet.instance.HardSaveBlock()))
                return true;
            // Without a player, map or profile there is nothing to copy, so the game saves and any
            // pending pack becomes stale.
            if (Player.m_localPlayer == null || Minimap.instance == null || __instance.GetPlayerProfile() == null)
            { _generation++; return true; }

            // A repeated save while a current pack runs is folded into it: the logout flag is ORed
            // in and the save cancelled. A running pack from an older generation means a newer
            // state was already saved, so this save goes to the game.
            if (_job != null)
            {
                if (!_job.Done && _job.Generation == _generation)
                { _job.SetLogoutPoint |= setLogoutPoint; __instance.m_saveTimer = 0f; return false; }
                if (!_job.Done) { _generation++; return true; }
            }
            // Another patch on the map's GetMapData changes what the file contains,
            // so what we produce here would no longer be what the game writes.
            var owner = OtherMapPatch();
            // Disable makes the hand-over to the game last for the rest of the session.
            if (owner != null)
            { Disable(owner + " changes the map save, so it is left to the game"); _generation++; return true; }

            Snapshot snap;
            // Only the copy is timed on the game's thread; the figure is logged later as MainMs.
            var t = Stopwatch.StartNew();
            // A copy failure disables the fix and leaves this save to the game.
            try { snap = Take(Minimap.instance); }
            catch (Exception e) { Disable("could not copy the map (" + e.Message + ")"); _generation++; return true; }

            // When the map has not changed since the last pack, the bytes packed then are replayed.
            if (_last != null && _lastBytes != null && Same(snap, _last))
            { _spares.Push(snap); _replayBytes = _lastBytes; return true; }

            // The job records the current generation, the save timer is set to zero, and returning
            // false skips the game's save, which UpdatePostfix replays once the bytes are ready.
            var job = new Job { Generation = _generation, SetLogoutPoint = setLogoutPoint, Snap = snap, MainMs = t.Elapsed.TotalMilliseconds };
            _job = job;
            __instance.m_saveTimer = 0f;
            // Pack writes only into this job on a thread-pool task; the game's thread reads it
            // after seeing Done true.
            Task.Run(() => Pack(job));
            return false;
        }

        private static void SaveEnd() { _replayBytes = null; }

        // Returns the owner of the first patch on GetMapData that is not one of ours.
        private static string OtherMapPatch()
        {
            // Null when nothing patches GetMapData; prefixes, postfixes, transpilers and
            // finalizers are all checked.
            var info = Harmony.GetPatchInfo(_getMapData);
            if (info == null) return null;
            foreach (var list in new[] { info.Prefixes, info.Postfixes, info.Transpilers, info.Finalizers })
                foreach (var p in list)
                    if (!Ours(p.owner)) return p.owner;
            return null;
        }

        /// <summary>
        /// Owners listed here are treated as not changing the map bytes; any other owner counts as
        /// a foreign patch.
        /// </summary>
        private static bool Ours(string owner) =>
            owner == "braterix.ValPerfPatcher" || owner == "__braterix.ValPerfPatcher.Early" || owner == "braterix.ValPerfPatcher.SaveTiming"
            || owner.StartsWith("braterix.ValPerfMonitor", StringComparison.Ordinal) || owner == "TeldeNor.ValAgentBridge.watch";

        // Hands the packed bytes to the game's save instead of letting GetMapData compute the map.
        private static bool MapDataPrefix(ref byte[] __result)
        {
            // When not replaying, GetMapData runs normally, as for saves left to the game and
            // inside SelfTest.
            if (_replayBytes == null) return true;
            __result = _replayBytes;
            return false;
        }

        private static void UpdatePostfix(Game __instance)
        {
            // Runs after each Game.Update on the game's thread; with no job pending it uses the
            // frame to make the buffers.
            var job = _job;
            if (job == null) { Prepare(); return; }
            // Pack sets Done last, so Result, Error and PackMs are complete once Done is seen.
            if (!job.Done) return;
            _job = null;

            // A stale job's snapshot goes back to the spares and its bytes are dropped, since a
            // newer save already went through the game.
            if (job.Generation != _generation) { _spares.Push(job.Snap); return; }
            if (job.Error != null || job.Result == null)
            {
                // On failure the fix is disabled and the delayed save is done the game's way, so
                // the save still happens.
                Disable("packing the map failed (" + (job.Error?.Message ?? "no result") + ")");
                __instance.SavePlayerProfile(job.SetLogoutPoint, false);
                return;
            }

            // The previous reference snapshot is recycled; the new one is what Same compares the
            // next save against.
            if (_last != null) _spares.Push(_last);
            _last = job.Snap;
            _lastBytes = job.Result;

            var t = Stopwatch.StartNew();
            // SavePrefix sees _replayBytes and lets the save through, then MapDataPrefix returns
            // the packed bytes; the finally clears them even if the save throws.
            _replayBytes = job.Result;
            try { __instance.SavePlayerProfile(job.SetLogoutPoint, false); }
            finally { _replayBytes = null; }

            if (!_reported)
            {
                _reported = true;
                _log.LogInfo("Character save: map packed on another thread in " + job.PackMs.ToString("F0") + " ms (" + job.Result.Length.ToString("N0") + " bytes); "
                    + "on the game's thread " + job.MainMs.ToString("F1") + " ms to copy the map, " + t.Elapsed.TotalMilliseconds.ToString("F0") + " ms for the rest of the save.");
            }
        }

        private static void Clear()
        {
            // Bumping the generation makes any pack still running at shutdown be discarded when it
            // finishes.
            _generation++;
            _last = null;
            _lastBytes = null;
            _buffer = null;
            _spares.Clear();
            _replayBytes = null;
        }

        // The scratch buffers are made once a world with a local player is loaded.
        private static void Prepare()
        {
            // Called each frame while no job is pending, until it succeeds. For a texture size of
            // 2048, cells is 4,194,304, words 131,072 and the buffer 8,454,148 bytes: the size
            // int, two bytes per cell and 64 KiB for the pins.
            if (_buffer != null || _disabled) return;
            var map = Minimap.instance;
            if (map == null || Player.m_localPlayer == null) return;
            int cells = map.m_textureSize * map.m_textureSize;
            int words = (cells + 31) / 32;
            _buffer = new byte[4 + 2 * cells + 65536];
            if (_checkBuffer == null) _checkBuffer = new byte[65536];
            while (_spares.Count < 2) _spares.Push(NewSnapshot(words));
        }

        private static Snapshot NewSnapshot(int words)
        {
            return new Snapshot { Explored = new int[words], Others = new int[words], Pins = new List<Pin>() };
        }

        private static void Disable(string why)
        {
            _disabled = true;
            _log.LogWarning("Character save: " + why + "; saving the game's way for the rest of this session.");
        }

        // -------------------------------------------------------------
        // On the game's thread: just the copying of the explored bits and the saved pins.
        // -------------------------------------------------------------
        private static Snapshot Take(Minimap map)
        {
            // The pack works only on this copy, so the map can keep changing on the game's thread
            // while it runs.
            var explored = _explored(map);
            var others = _exploredOthers(map);
            int size = map.m_textureSize;
            // Both arrays must hold exactly size*size bits, which Build relies on when expanding.
            if (explored == null || others == null || explored.Length != size * size || others.Length != size * size)
                throw new InvalidOperationException("unexpected map size");

            // BitArray.CopyTo into an int[] packs 32 bits per word, low bit first, which Expand
            // reads back. A spare of another length, as after a map size change, is not reused and
            // a new snapshot is made.
            int words = (explored.Length + 31) / 32;
            var s = _spares.Count > 0 ? _spares.Pop() : null;
            if (s == null || s.Explored.Length != words) s = NewSnapshot(words);

            s.Size = size;
            s.PublicPosition = ZNet.instance != null && ZNet.instance.IsReferencePositionPublic();
            s.Pins.Clear();
            explored.CopyTo(s.Explored, 0);
            others.CopyTo(s.Others, 0);

            // Only pins with m_save set are copied, in list order, with the author as a string,
            // giving the PinData fields CheckMapFormat expects.
            foreach (var pin in _pins(map))
                if (pin.m_save)
                    s.Pins.Add(new Pin { Name = pin.m_name, Pos = pin.m_pos, Type = (int)pin.m_type,
                        Checked = pin.m_checked, Owner = pin.m_ownerID, Author = pin.m_author.ToString() });
            return s;
        }

        private static bool Same(Snapshot a, Snapshot b)
        {
            // The word arrays need no length check: Take sizes them from Size, so equal Size means
            // equal lengths. Pin positions are compared per component with exact float equality.
            if (a.Size != b.Size || a.PublicPosition != b.PublicPosition || a.Pins.Count != b.Pins.Count) return false;
            for (int i = 0; i < a.Explored.Length; i++)
                if (a.Explored[i] != b.Explored[i] || a.Others[i] != b.Others[i]) return false;
            for (int i = 0; i < a.Pins.Count; i++)
            {
                var x = a.Pins[i]; var y = b.Pins[i];
                if (x.Name != y.Name || x.Pos.x != y.Pos.x || x.Pos.y != y.Pos.y || x.Pos.z != y.Pos.z
                    || x.Type != y.Type || x.Checked != y.Checked || x.Owner != y.Owner || x.Author != y.Author)
                    return false;
            }
            return true;
        }

        // -------------------------------------------------------------
        // Another thread: the pack, the write and a read back.
        // -------------------------------------------------------------
        private static void Pack(Job job)
        {
            // Runs on a worker thread; Done is written last, after Result or Error.
            var t = Stopwatch.StartNew();
            try { job.Result = Build(job.Snap, ref _buffer); }
            catch (Exception e) { job.Error = e; }
            job.PackMs = t.Elapsed.TotalMilliseconds;
            job.Done = true;
        }

        // The pins go through ZPackage as the game does; only the bit arrays
        // are filled in as bytes, one per cell, bit 0 of each word first.
        private static byte[] Build(Snapshot s, ref byte[] buffer)
        {
            // Pins go through a ZPackage as the game writes them, and its bytes are appended after
            // the two arrays.
            int cells = s.Size * s.Size;
            var pins = new ZPackage();
            pins.Write(s.Pins.Count);
            foreach (var pin in s.Pins)
            {
                pins.Write(pin.Name);
                pins.Write(pin.Pos);
                pins.Write(pin.Type);
                pins.Write(pin.Checked);
                pins.Write(pin.Owner);
                pins.Write(pin.Author);
            }
            pins.Write(s.PublicPosition);
            var pd = pins.GetArray();

            // Payload layout: size at 0, explored at 4, others at 4+cells, pins at 4+2*cells; for
            // size 2048 the pins start at 8,388,612.
            int total = 4 + 2 * cells + pd.Length;
            var src = buffer;
            // The buffer only grows and is written back through ref, so the next pack reuses it.
            if (src == null || src.Length < total) src = buffer = new byte[total];

            WriteInt(src, 0, s.Size);
            Expand(s.Explored, src, 4, cells);
            Expand(s.Others, src, 4 + cells, cells);
            Buffer.BlockCopy(pd, 0, src, 4 + 2 * cells, pd.Length);

            byte[] comp;
            using (var ms = new MemoryStream())
            {
                // Disposing the GZipStream flushes it before ms.ToArray reads the compressed
                // bytes.
                using (var z = new GZipStream(ms, CompressionLevel.Fastest))
                    z.Write(src, 0, total);
                comp = ms.ToArray();
            }

            // Result layout: version, compressed length, then the GZip bytes, both ints
            // little-endian through WriteInt.
            var bytes = new byte[8 + comp.Length];
            WriteInt(bytes, 0, _mapVersion);
            WriteInt(bytes, 4, comp.Length);
            Buffer.BlockCopy(comp, 0, bytes, 8, comp.Length);

            // The result is read back before it is returned: the header ints, then a full
            // decompression compared byte by byte with the payload. Any mismatch throws, which
            // Pack stores as Error and UpdatePostfix turns into Disable.
            if (ReadInt(bytes, 0) != _mapVersion) throw new InvalidDataException("version did not read back");
            if (ReadInt(bytes, 4) != comp.Length) throw new InvalidDataException("length did not read back");

            // _checkBuffer is per thread, so a worker thread allocates its own 64 KiB on first
            // use.
            var check = _checkBuffer ?? (_checkBuffer = new byte[65536]);
            int at = 0;
            using (var z = new GZipStream(new MemoryStream(bytes, 8, comp.Length, false), CompressionMode.Decompress))
            {
                int n;
                while ((n = z.Read(check, 0, check.Length)) > 0)
                {
                    if (at + n > total) throw new InvalidDataException("map did not read back (too long)");
                    for (int i = 0; i < n; i++)
                        if (check[i] != src[at + i]) throw new InvalidDataException("map did not read back (byte " + (at + i) + ")");
                    at += n;
                }
            }
            // A short stream fails too, so the decompressed length must equal total exactly.
            if (at != total) throw new InvalidDataException("map did not read back (length)");
            return bytes;
        }

        private static int ReadInt(byte[] src, int offset)
        {
            // Little-endian, the inverse of WriteInt.
            return src[offset] | (src[offset + 1] << 8) | (src[offset + 2] << 16) | (src[offset + 3] << 24);
        }
        private static void Expand(int[] words, byte[] dest, int offset, int cells)
        {
            // Cell i is bit i&31 of word i>>5, written as a 0 or 1 byte; for example cell 37 is
            // bit 5 of word 1.
            for (int i = 0; i < cells; i++) dest[offset + i] = (byte)((words[i >> 5] >> (i & 31)) & 1);
        }
        private static void WriteInt(byte[] dest, int offset, int value)
        {
            dest[offset] = (byte)value;
            dest[offset + 1] = (byte)(value >> 8);
            dest[offset + 2] = (byte)(value >> 16);
            dest[offset + 3] = (byte)(value >> 24);
        }

        // Run in a world: packs the current map, compares it with what the game's own GetMapData
        // produces and reports timings and memory.
        public static string SelfTest()
        {
            // Runs on the game's thread and leaves _job, _last and _buffer untouched.
            var map = Minimap.instance;
            if (map == null || _getMapData == null) return "no map (not in a world, or the fix is not applied)";

            var t1 = Stopwatch.StartNew();
            var s = Take(map);
            var take = t1.Elapsed.TotalMilliseconds;
            t1.Restart();
            // A local buffer, so this pack never writes into the _buffer a background pack may be
            // using.
            byte[] buffer = null;
            var mine = Build(s, ref buffer);
            var pack = t1.Elapsed.TotalMilliseconds;
            // Memory for a second pack, with the buffer already made.
            long before = GC.GetTotalMemory(false);
            Build(s, ref buffer);
            // GC.GetTotalMemory(false) does not force a collection, so a collection between the
            // two readings makes these figures only rough.
            double mineMem = (GC.GetTotalMemory(false) - before) / 1048576.0;

            // The replay is set aside so that the game's GetMapData computes the map itself.
            t1.Restart();
            var replay = _replayBytes;
            _replayBytes = null;
            byte[] theirs;
            before = GC.GetTotalMemory(false);
            // Reflection invokes the patched method, so MapDataPrefix sees null and lets the game
            // compute the map.
            try { theirs = (byte[])_getMapData.Invoke(map, null); }
            finally { _replayBytes = replay; }
            var game = t1.Elapsed.TotalMilliseconds;
            double gameMem = (GC.GetTotalMemory(false) - before) / 1048576.0;

            // The compressed bytes may differ even when the payloads match, since GZip output
            // depends on the compressor, so both results are also decompressed and compared.
            bool identical = mine.Length == theirs.Length;
            for (int i = 0; identical && i < mine.Length; i++) identical = mine[i] == theirs[i];

            // Each result is read back in the game's format: the version int, then the compressed
            // package.
            var m = new ZPackage(mine); var t = new ZPackage(theirs);
            int ma = m.ReadInt(), mb = t.ReadInt();
            var a = m.ReadCompressedPackage().GetArray(); var b = t.ReadCompressedPackage().GetArray();
            bool same = ma == mb && a.Length == b.Length;
            for (int i = 0; same && i < a.Length; i++) same = a[i] == b[i];
            int set = 0;
            foreach (int w in s.Explored) set += CountBits(w);
            return "payload identical: " + same + " (" + a.Length.ToString("N0") + " bytes, version " + ma + "/" + mb + "), compressed bytes identical: " + identical
                + " (" + mine.Length.ToString("N0") + " / " + theirs.Length.ToString("N0") + "); "
                + s.Pins.Count + " saved pins, " + set.ToString("N0") + " explored pixels; "
                + "copy " + take.ToString("F1") + " ms, background pack " + pack.ToString("F0") + " ms, game's GetMapData " + game.ToString("F0") + " ms; "
                + "memory used: background pack about " + mineMem.ToString("F1") + " MB, game's GetMapData about " + gameMem.ToString("F1") + " MB";
        }

        /// <summary>
        /// Clears the lowest set bit each pass and counts the passes; for example 0b1011 takes
        /// three passes and returns 3.
        /// </summary>
        private static int CountBits(int v)
        {
            uint x = (uint)v; int n = 0;
            while (x != 0) { x &= x - 1; n++; }
            return n;
        }

        /// <summary>
        /// Copy of one saved pin, with the type as an int and the author as a string, so packing
        /// never touches the game's PinData.
        /// </summary>
        private sealed class Pin
        {
            public string Name;
            public Vector3 Pos;
            public int Type;
            public bool Checked;
            public long Owner;
            public string Author;
        }

        /// <summary>
        /// Copy of the map state one save needs: both bit arrays as 32-bit words, the saved pins
        /// and the public position flag; Same compares two of these to decide on a replay.
        /// </summary>
        private sealed class Snapshot
        {
            public int Size;
            public int[] Explored;
            public int[] Others;
            public List<Pin> Pins;
            public bool PublicPosition;
        }

        /// <summary>
        /// One background pack. The game's thread fills the first fields before Task.Run; the
        /// worker fills Result or Error and PackMs, then sets Done. SetLogoutPoint may still be
        /// ORed in by the game's thread while the pack runs.
        /// </summary>
        private sealed class Job
        {
            public int Generation;
            public bool SetLogoutPoint;
            public Snapshot Snap;
            public byte[] Result;
            public Exception Error;
            public double PackMs;
            public double MainMs;
            /// <summary>
            /// Volatile, so once the game's thread reads Done as true it also sees the worker's
            /// writes to Result and Error.
            /// </summary>
            public volatile bool Done;
        }
    }
}
