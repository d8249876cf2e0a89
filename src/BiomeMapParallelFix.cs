/*
 * Replaces the game's single-threaded biome map fill with a parallel one. Apply checks the fill
 * method, the world generator's two lookups and the m_world field, and reads Worldhalla's
 * per-world lookups through RiverheimLoadFix when they resolve. It then prefixes
 * GenerateBiomePoints. On each call the prefix asks ParallelBlocker whether anything rules the
 * fast path out, builds biome and height delegates from either the Worldhalla state or the game
 * generator, fills the grid with Parallel.For, and hands the finished data to the world. Returning
 * true at any step lets the game's own fill run, and no partial data is stored.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // AltBiomeWorldData.GenerateBiomePoints fills its 2048 x 2048 biome and height
    // grid on a single thread. Each point is independent, so the grid is filled
    // with Parallel.For instead, using the world generator's GetBiome /
    // GetBiomeHeight, or Worldhalla's own lookups on a Worldhalla world.
    //
    // When other mods hook the lookups, or anything fails, the game fills the map
    // the usual way.
    internal static class BiomeMapParallelFix
    {
        /// <summary>
        /// Grid side length; the fill covers Size x Size = 4,194,304 points.
        /// </summary>
        private const int Size = 2048;
        private const float OutsideHeight = -1000f;
        /// <summary>
        /// Squared so it can be compared with Vector2.sqrMagnitude without taking a square root.
        /// </summary>
        private const float WorldRadiusSq = 10500f * 10500f;

        private static ManualLogSource _log;

        private static MethodInfo _getBiome, _getBiomeHeight, _generatePoints;

        private static AccessTools.FieldRef<AltBiomeWorldData, World> _dataWorld;
        private delegate Heightmap.Biome BiomeAt(float wx, float wy);
        private delegate float HeightAt(Heightmap.Biome biome, float wx, float wy);
        private delegate float StateHeightAt(Heightmap.Biome biome, float wx, float wy, out Color mask);

        public static string Apply(HarmonyLib.Harmony harmony, ManualLogSource log)
        {
            _log = log;
            _generatePoints = AccessTools.DeclaredMethod(typeof(AltBiomeWorldData), nameof(AltBiomeWorldData.GenerateBiomePoints), new[] { typeof(World) });
            _getBiome = AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome),
                new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
            _getBiomeHeight = AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight),
                new[] { typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType(), typeof(bool), typeof(bool) });
            var worldField = AccessTools.Field(typeof(AltBiomeWorldData), "m_world");
            // Set to -1 when the method or its body can't be read, which also fails the check
            // below and shows up in the message.
            var il = _generatePoints?.GetMethodBody()?.GetILAsByteArray()?.Length ?? -1;
            // Any other body size means the game's fill is no longer the one this copy reproduces.
            if (_generatePoints == null || _getBiome == null || _getBiomeHeight == null ||
                worldField?.FieldType != typeof(World) || il != 294)
            {
                return $"the game's biome map code has changed since this fix was written (size {il})";
            }

            _dataWorld = AccessTools.FieldRefAccess<AltBiomeWorldData, World>("m_world");

            // Worldhalla lookups are optional. If they can't be found, _stateBiome and
            // _stateHeight stay null and only worlds that have a Worldhalla state fall back to the
            // game's fill.
            if (RiverheimLoadFix.Resolve())
            {
                var stateType = RiverheimLoadFix._stateType;
                _stateBiome = stateType.GetMethod("GetBiome", BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(float), typeof(float) }, null);
                _stateHeight = stateType.GetMethod("GetHeight", BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType() }, null);
                if (_stateBiome?.ReturnType != typeof(Heightmap.Biome) || _stateHeight?.ReturnType != typeof(float))
                {
                    // Both are cleared together, so later code only has to test _stateBiome.
                    _stateHeight = _stateBiome = null;
                    log.LogWarning("Biome map: Worldhalla's map lookups have changed since this fix was written; Worldhalla worlds (Riverheim) are filled the usual way.");
                }
            }
            else if (RiverheimLoadFix._worldhalla != null)
            {
                log.LogWarning("Biome map: Worldhalla's code has changed since this fix was written; Worldhalla worlds (Riverheim) are filled the usual way.");
            }

            harmony.Patch(_generatePoints, prefix: new HarmonyMethod(typeof(BiomeMapParallelFix), nameof(GeneratePointsPrefix)));
            return null;
        }
        private static MethodInfo _stateBiome, _stateHeight;

        // Other hooks on the biome lookups may produce different values; the map is then filled the usual way, except for Worldhalla's prefixes on a Worldhalla world.
        private static string _reportedStandDown;

        /// <summary>
        /// Returns null when the parallel fill may run, and otherwise a reason. worldState is the
        /// Worldhalla state for this generator, or null on a plain world. Patches are checked on
        /// GetBiome, then GetBiomeHeight, then the fill itself, and the first foreign owner found
        /// is reported.
        /// </summary>
        private static string ParallelBlocker(WorldGenerator gen, out object worldState)
        {
            worldState = null;
            if (gen == null) return "no world generator";
            if (RiverheimLoadFix._worldhalla != null)
            {
                if (RiverheimLoadFix._getState == null) return "Worldhalla's code has changed since this fix was written";
                worldState = RiverheimLoadFix._getState(gen);
                if (worldState != null && _stateBiome == null) return "Worldhalla's map lookups have changed since this fix was written";
            }
            bool customWorld = worldState != null;
            return (OtherHooks(_getBiome, customWorld) ?? OtherHooks(_getBiomeHeight, customWorld) ?? OtherHooks(_generatePoints, false, self: true)) is string owner
                ? owner + " also hooks the biome lookups" : null;
        }

        /// <summary>
        /// Prefixes, postfixes and finalizers are checked for any owner Expected rejects.
        /// Transpilers are skipped on the game's lookups when a Worldhalla state is in use.
        /// </summary>
        private static string OtherHooks(MethodBase method, bool customWorld, bool self = false)
        {
            var info = Harmony.GetPatchInfo(method);
            if (info == null) return null;
            foreach (var p in info.Prefixes) if (!Expected(p.owner, self, prefix: true)) return p.owner;
            foreach (var list in new[] { info.Postfixes, info.Finalizers }) foreach (var p in list) if (!Expected(p.owner, self, false)) return p.owner;
            // On a Worldhalla world the game's lookups are not used, so transpilers on them do not matter.
            if (self || !customWorld) foreach (var p in info.Transpilers) if (!Expected(p.owner, false, false)) return p.owner;
            return null;
        }

        /// <summary>
        /// ValPerfMonitor owners are always accepted. On the fill method itself this plugin's own
        /// owner is also accepted; elsewhere only Worldhalla's prefixes are. A Worldhalla postfix
        /// or transpiler still blocks.
        /// </summary>
        private static bool Expected(string owner, bool self, bool prefix) => owner != null &&
            (owner.StartsWith("braterix.ValPerfMonitor", StringComparison.Ordinal) ||
             (self ? owner == "braterix.ValPerfPatcher" : prefix && owner == "dev.gurebu.worldhalla"));

        private static bool GeneratePointsPrefix(World world)
        {
            WorldGenerator gen = WorldGenerator.instance;
            object worldState;
            string blocker;
            // Any exception in the checks becomes a blocker message, so the game's fill runs
            // rather than the exception leaving the prefix.
            try { blocker = ParallelBlocker(gen, out worldState); }
            catch (Exception ex) { blocker = ex.GetType().Name + ": " + ex.Message; worldState = null; }
            if (blocker != null)
            {
                // A reason is logged only when it differs from the last one, so repeated fills
                // with the same blocker log once. A successful parallel fill resets this.
                if (_reportedStandDown != blocker) _log.LogInfo($"Biome map: filled the usual way ({blocker}).");
                _reportedStandDown = blocker;
                return true;
            }
            _reportedStandDown = null;

            BiomeAt biomeAt;
            HeightAt heightAt;
            try
            {
                // Worldhalla's instance methods are bound to this world's state object. The out
                // mask is discarded because only heights are stored.
                if (worldState != null)
                {
                    biomeAt = (BiomeAt)Delegate.CreateDelegate(typeof(BiomeAt), worldState, _stateBiome);
                    var stateHeight = (StateHeightAt)Delegate.CreateDelegate(typeof(StateHeightAt), worldState, _stateHeight);
                    heightAt = (biome, x, y) => stateHeight(biome, x, y, out _);
                }
                else
                {
                    biomeAt = (wx, wy) => gen.GetBiome(wx, wy, 0.02f, false);
                    heightAt = (biome, wx, wy) => gen.GetBiomeHeight(biome, wx, wy, out _, false, true);
                }
            }
            catch (Exception ex)
            {
                _log.LogInfo($"Biome map: filled the usual way (map lookups: {ex.GetType().Name}: {ex.Message}).");
                return true;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var data = new AltBiomeWorldData(Size);
            data.dt = System.DateTime.Now;

            var biomes = data.PointBiomes;
            var heights = data.PointHeights;
            var ocean = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
            try
            {
                // Each iteration owns one index i and writes only cells [j, i], so no two threads
                // touch the same cell. The lookup delegates are shared by all threads.
                Parallel.For(0, Size, i =>
                {
                    float wz = AltBiomeWorldData.MapSpaceToWorldSpace(i);
                    for (int j = 0; j < Size; j++)
                    {
                        // For example, a world position of (10000, 4000) has sqrMagnitude
                        // 116,000,000, which is above 110,250,000. It is stored as ocean at -1000
                        // without calling either lookup.
                        var pos = new Vector2 { x = AltBiomeWorldData.MapSpaceToWorldSpace(j), y = wz };
                        // Points outside the world are ocean at a fixed depth.
                        if (pos.sqrMagnitude > WorldRadiusSq) { biomes[j, i] = ocean; heights[j, i] = OutsideHeight; continue; }
                        var biome = biomeAt(pos.x, pos.y);
                        biomes[j, i] = BiomeHelpers.ToBiomeIndex(biome);
                        heights[j, i] = heightAt(biome, pos.x, pos.y);
                    }
                });
            }
            catch (Exception ex)
            {
                // Parallel.For wraps worker exceptions in an AggregateException, so the first
                // inner one is logged. The half-filled data is dropped because it has not yet been
                // assigned to the world.
                var inner = (ex as AggregateException)?.InnerException ?? ex;
                _log.LogWarning($"Biome map: parallel fill failed ({inner.GetType().Name}: {inner.Message}); filling it the usual way.");
                return true;
            }

            double seconds = sw.Elapsed.TotalSeconds;
            // Marks the data complete, attaches it to the world, and sets its private m_world
            // back-reference through the field ref. Returning false then skips the game's own
            // fill.
            data.PointsGenerated = true;
            world.m_biomeData = data;
            _dataWorld(data) = world;
            _log.LogInfo($"Biome map: filled on {Environment.ProcessorCount} threads in {seconds:0.00} s ({(worldState != null ? "Worldhalla" : "game")} lookups).");
            return false;
        }
    }
}
