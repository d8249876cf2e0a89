using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace ValPerfPatcher
{
    // Riverheim builds the shape of a custom world's landscape when the
    // game's world generator starts (WorldGenerator.Pregenerate). This fix
    // starts that build early, on another thread, as soon as the game says
    // which world to host. The game's own build uses the finished result if
    // it is still the exact same world, with the exact same Riverheim
    // settings, that was started early. If it isn't (another world, changed
    // settings, an error), Riverheim builds it at the usual time.
    //
    // The biome map is filled on several threads instead of one, from
    // Riverheim's own renderer, unless another mod hooks the same lookups.

    internal static class RiverheimLoadFix
    {
        public const string TargetGuid = "dev.gurebu.riverheim.stable";

        // Patch owners with this prefix are accepted on the biome lookups.
        private const string MonitorPrefix = "braterix.ValPerfMonitor";

        private static ManualLogSource _log;

        // Riverheim's own lookups, called by reflection, fetched once by
        // name.
        private static Func<WorldGenerator, object> _getRenderer;
        private static Func<World, object> _getSettings;
        private static Func<World, bool> _isCustom;

        // Pipeline plumbing, used only when found. Without it, Riverheim
        // builds its world when the game asks, and the early build is off.
        private static Func<object, object> _getConfig;
        private static Func<object> _buildPipeline;
        private static MethodInfo _compute;
        private static FieldInfo _cacheField;

        private static Assembly _riverheim;

        private static Pending _pending;
        private static World _generating;

        private static MethodInfo _getBiome;
        private static MethodInfo _getBiomeHeight;
        private static MethodInfo _generatePoints;
        private static MethodInfo _rendererBiome;
        private static MethodInfo _rendererHeight;
        private static AccessTools.FieldRef<AltBiomeWorldData, World> _dataWorld;

        private static bool _reportedStandDown;

        private sealed class Pending
        {
            public World World;
            public int Seed;
            public object Settings;
            public object Pipeline;
            public Task Task;
        }

        private static bool Resolve()
        {
            // A cached assembly means lookup already ran; the renderer delegate doubles as its
            // success flag, since a failed lookup clears it.
            if (_riverheim != null) return _getRenderer != null;

            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "Riverheim")
                {
                    _riverheim = a;
                    break;
                }
            }
            // Riverheim not loaded: both fixes report a reason and stay out.
            if (_riverheim == null) return false;

            try
            {
                Type ext = _riverheim.GetType("Riverheim.Plugin.WorldGeneratorExtensions", false);
                Type wext = _riverheim.GetType("Riverheim.Plugin.WorldExtensions", false);
                MethodInfo getRenderer = ext?.GetMethod("GetRenderer",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(WorldGenerator) }, null);
                MethodInfo getSettings = wext?.GetMethod("GetSettings",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(World) }, null);
                MethodInfo flag = wext?.GetMethod("IsCustomWorldgen",
                    BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(World) }, null);
                // The return type is checked because CreateDelegate below would throw on anything
                // but bool.
                if (getRenderer == null || getSettings == null || flag == null ||
                    flag.ReturnType != typeof(bool))
                    return false;

                _getRenderer = gen => getRenderer.Invoke(null, new object[] { gen });
                _getSettings = w => getSettings.Invoke(null, new object[] { w });
                _isCustom = (Func<World, bool>)Delegate.CreateDelegate(typeof(Func<World, bool>), flag);

                // Optional: the early build only happens when all of these
                // are found exactly as the version they were written for.
                Type cfgType = _riverheim.GetType("Riverheim.Configuration.ConfigManager", false);
                MethodInfo getConfig = cfgType?.GetMethod("GetConfig",
                    BindingFlags.Public | BindingFlags.Static, null,
                    new[] { getSettings.ReturnType }, null);
                Type pipeType = _riverheim.GetType("Riverheim.Pipeline.GeneratorPipeline", false);
                Type genPatch = _riverheim.GetType(
                    "Riverheim.Plugin.RiverheimPlugin+WorldGeneratorPatch", false);
                MethodInfo build = genPatch == null ? null :
                    AccessTools.DeclaredMethod(genPatch, "BuildPipeline", Type.EmptyTypes);
                MethodInfo compute = pipeType == null ? null :
                    AccessTools.DeclaredMethod(pipeType, "Compute", new[] { typeof(int), typeof(object) });
                FieldInfo cacheField = pipeType == null ? null : AccessTools.Field(pipeType, "cache");
                // All plumbing or none: a partial set would let the early build start without a
                // way to hand its cache over.
                if (getConfig != null && build != null && build.IsStatic &&
                    build.ReturnType == pipeType && compute != null &&
                    cacheField != null && cacheField.FieldType.Name == "PipelineCache")
                {
                    _getConfig = s => getConfig.Invoke(null, new[] { s });
                    _buildPipeline = () => build.Invoke(null, null);
                    _compute = compute;
                    _cacheField = cacheField;
                }
            }
            catch (Exception ex)
            {
                // The renderer delegate is cleared so later calls see the lookup as failed;
                // _riverheim stays set, so the lookup is never retried.
                _log?.LogDebug("Riverheim: lookup failed: " + ex.Message);
                _getRenderer = null;
                return false;
            }
            return true;
        }

        // The early build. Returns null when the fix is in, or the reason
        // it is not.
        public static string ApplyHeadStart(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (!Resolve())
                return "Riverheim's code has changed since this fix was written";
            // Resolve can succeed without the pipeline plumbing; the early build needs it, the
            // parallel biome fill does not.
            if (_buildPipeline == null)
                return "Riverheim's world builder has changed since this fix was written";
            MethodInfo setServer = AccessTools.Method(typeof(ZNet), "SetServer",
                new[] { typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(string), typeof(World) });
            MethodInfo pregen = AccessTools.DeclaredMethod(typeof(WorldGenerator), "Pregenerate", Type.EmptyTypes);
            if (setServer == null || pregen == null)
                return "the game's world start code has changed since this fix was written";
            // Riverheim must already patch Pregenerate, otherwise there is
            // nothing for the fix to start early.
            if (!HasRiverheimPrefix(pregen))
                return "Riverheim no longer builds its world in WorldGenerator.Pregenerate";

            harmony.Patch(setServer, postfix: new HarmonyMethod(
                typeof(RiverheimLoadFix), nameof(SetServerPostfix)));
            // Runs before the other mods' prefixes.
            harmony.Patch(pregen,
                prefix: new HarmonyMethod(typeof(RiverheimLoadFix), nameof(PregeneratePrefix))
                    { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(RiverheimLoadFix), nameof(PregenerateFinalizer)));
            // Every Compute call passes through ComputePrefix, including the early build's own run
            // on the background thread.
            harmony.Patch(_compute, prefix: new HarmonyMethod(
                typeof(RiverheimLoadFix), nameof(ComputePrefix)));
            return null;
        }

        // Only Riverheim's own Harmony metadata is inspected; no method is
        // ever called on it.
        private static bool HasRiverheimPrefix(MethodBase method)
        {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null) return false;
            foreach (Patch p in info.Prefixes)
                if (p.owner == TargetGuid) return true;
            return false;
        }

        private static void SetServerPostfix(bool server, World world)
        {
            try
            {
                // A new host call always drops the previous early build, so a stale one is never
                // matched later.
                _pending = null;
                // Only a real hosted world qualifies: clients, the menu world and seed 0 are
                // skipped.
                if (!server || world == null || world.m_menu || world.m_seed == 0) return;
                if (!_isCustom(world)) return;
                object settings = _getSettings(world);
                if (settings == null) return;
                object cfg = _getConfig(settings);
                object pipe = _buildPipeline();
                if (cfg == null || pipe == null) return;

                int seed = world.m_seed;
                // The seed and config are captured now, so later edits to the world do not reach
                // the running build.
                Task t = Task.Run(() =>
                {
                    try { _compute.Invoke(pipe, new object[] { seed, cfg }); }
                    catch (TargetInvocationException tie) when (tie.InnerException != null)
                    { throw tie.InnerException; }
                });
                // Pending is published only after the task starts; ComputePrefix reads it without
                // a lock.
                _pending = new Pending { World = world, Seed = seed, Settings = settings,
                    Pipeline = pipe, Task = t };
                _log.LogInfo("Riverheim: started building world '" + world.m_name +
                    "' early, while the game loads.");
            }
            catch (Exception ex)
            {
                _pending = null;
                _log.LogWarning("Riverheim: early world build not started (" + ex.GetType().Name + ": " +
                                ex.Message + "); Riverheim builds it at the usual time.");
            }
        }

        private static void PregeneratePrefix(WorldGenerator __instance)
        {
            // Read by the finalizer below, which Harmony calls in any case.
            _generating = __instance.m_world;
        }

        /// <summary>
        /// Runs whether Pregenerate threw or not, so a failed generation never leaves _generating
        /// or an old early build behind.
        /// </summary>
        private static Exception PregenerateFinalizer(Exception __exception)
        {
            _generating = null;
            _pending = null;
            // Returning the exception unchanged keeps the game's own error handling.
            return __exception;
        }

        // The game's generator, coming back for the landscape: the answer
        // is the early one's for a world which is still the very same world
        // with the very same settings.
        private static bool ComputePrefix(object __instance, int seed)
        {
            Pending p = _pending;
            World world = _generating;
            // The early build itself, or nothing early started.
            if (p == null || world == null || __instance == p.Pipeline) return true;
            // Cleared before any check, so one early build is offered at most once, whether
            // accepted or rejected.
            _pending = null;

            try
            {
                // The seed alone is never enough to accept an early build.
                if (!ReferenceEquals(p.World, world) || p.Seed != world.m_seed || seed != p.Seed)
                {
                    _log.LogInfo("Riverheim: the early build was for another world; building normally.");
                    return true;
                }
                object settings = _getSettings(world);
                // Same settings object, or equal ones if the settings type defines equality.
                if (!ReferenceEquals(settings, p.Settings) && !Equals(settings, p.Settings))
                {
                    _log.LogInfo("Riverheim: world settings changed after the early build started; building normally.");
                    return true;
                }

                // Only the part after the game's asking for it is ever
                // waited on: everything that ran before it is free.
                Stopwatch wait = Stopwatch.StartNew();
                // Blocks the game's thread until the background run finishes; failures arrive
                // wrapped in AggregateException.
                try { p.Task.Wait(); }
                catch (AggregateException ae)
                {
                    Exception cause = ae.InnerException ?? ae;
                    _log.LogWarning("Riverheim: early build failed (" + cause.GetType().Name + ": " +
                                    cause.Message + "); building normally.");
                    return true;
                }

                // The pipeline's own cache, filled by the early run, serves
                // the result the game was asking for.
                _cacheField.SetValue(__instance, _cacheField.GetValue(p.Pipeline));
                _log.LogInfo("Riverheim: early build used (waited " +
                             wait.Elapsed.TotalSeconds.ToString("0.0") + " s for the rest).");
                return false;
            }
            catch (Exception ex)
            {
                _log.LogWarning("Riverheim: early build not used (" + ex.GetType().Name + ": " +
                                ex.Message + "); building normally.");
                return true;
            }
        }

        // The biome map, filled on several threads. On a failure the game
        // fills it the usual way.
        public static string ApplyParallelBiomes(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (!Resolve())
                return "Riverheim's code has changed since this fix was written";

            _generatePoints = AccessTools.DeclaredMethod(typeof(AltBiomeWorldData),
                "GenerateBiomePoints", new[] { typeof(World) });
            _getBiome = AccessTools.DeclaredMethod(typeof(WorldGenerator), "GetBiome",
                new[] { typeof(float), typeof(float), typeof(float), typeof(bool) });
            _getBiomeHeight = AccessTools.DeclaredMethod(typeof(WorldGenerator), "GetBiomeHeight",
                new[] { typeof(Heightmap.Biome), typeof(float), typeof(float), typeof(Color).MakeByRefType(),
                        typeof(bool), typeof(bool) });
            FieldInfo worldField = AccessTools.Field(typeof(AltBiomeWorldData), "m_world");
            // The method body size acts as a fingerprint; the parallel fill reproduces a body of
            // exactly 294 IL bytes, and any other size stands the fix down.
            int size = _generatePoints?.GetMethodBody()?.GetILAsByteArray()?.Length ?? -1;
            if (_generatePoints == null || _getBiome == null || _getBiomeHeight == null ||
                worldField?.FieldType != typeof(World) || size != 294)
                return "the game's biome map code has changed since this fix was written (size " + size + ")";

            // Riverheim's own renderer, behind delegates fetched once by name.
            Type rt = _riverheim.GetType("Riverheim.Plugin.Rendering.ValheimWorldRenderer", false);
            _rendererBiome = rt?.GetMethod("GetBiome", BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(float), typeof(float) }, null);
            _rendererHeight = rt?.GetMethod("GetHeight", BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(float), typeof(float), typeof(Color).MakeByRefType() }, null);
            // The null-conditional makes a missing type or method fail this check as well.
            if (_rendererBiome?.ReturnType != typeof(Heightmap.Biome) ||
                _rendererHeight?.ReturnType != typeof(float))
                return "Riverheim's map lookups have changed since this fix was written";
            _dataWorld = AccessTools.FieldRefAccess<AltBiomeWorldData, World>("m_world");

            harmony.Patch(_generatePoints, prefix: new HarmonyMethod(
                typeof(RiverheimLoadFix), nameof(GeneratePointsPrefix)));
            return null;
        }

        // Anything else that hooks the same lookups could change their
        // results, so the fill stands down then.
        private static string ParallelBlocker(WorldGenerator gen)
        {
            if (gen == null) return "no world generator";
            if (_getRenderer(gen) == null) return "the world isn't a Riverheim world";
            // The first unexpected owner found is reported; null means nothing blocks.
            string hooked = OtherHooks(_getBiome, false) ?? OtherHooks(_getBiomeHeight, false) ??
                            OtherHooks(_generatePoints, true);
            return hooked == null ? null : hooked + " also hooks the biome lookups";
        }

        // Riverheim's own prefixes and the monitoring patches are the ones
        // expected; anything else is not. Transpilers are checked on the
        // map builder only.
        private static string OtherHooks(MethodBase method, bool selfTarget)
        {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null) return null;
            foreach (Patch p in info.Prefixes)
                if (!Expected(p.owner, selfTarget, true)) return p.owner;
            foreach (ReadOnlyCollection<Patch> list in new[] { info.Postfixes, info.Finalizers })
                foreach (Patch p in list)
                    if (!Expected(p.owner, selfTarget, false)) return p.owner;
            // Transpilers on the game's lookups are not checked, only those on the map builder.
            if (selfTarget)
                foreach (Patch p in info.Transpilers)
                    if (!Expected(p.owner, true, false)) return p.owner;
            return null;
        }

        private static bool Expected(string owner, bool selfTarget, bool prefix)
        {
            if (owner != null && owner.StartsWith(MonitorPrefix, StringComparison.Ordinal)) return true;
            // On the map builder only this mod's own patches are expected; on the lookups only
            // Riverheim's prefixes are.
            return selfTarget ? owner == "braterix.ValPerfPatcher" : (prefix && owner == TargetGuid);
        }

        // Riverheim's renderer lookups, bound to one renderer instance.
        private delegate Heightmap.Biome BiomeAt(float wx, float wy);
        private delegate float HeightAt(float wx, float wy, out Color mask);

        private static bool GeneratePointsPrefix(World world)
        {
            WorldGenerator gen = WorldGenerator.instance;
            string blocked;
            // A failure while checking counts as a blocker, so the game's own fill runs.
            try { blocked = ParallelBlocker(gen); }
            catch (Exception ex) { blocked = ex.GetType().Name + ": " + ex.Message; }
            if (blocked != null)
            {
                // The stand-down is logged once until a parallel fill succeeds, to avoid repeating
                // it for every world.
                if (!_reportedStandDown)
                    _log.LogInfo("Biome map: filled the usual way (" + blocked + ").");
                _reportedStandDown = true;
                return true;
            }
            _reportedStandDown = false;

            object renderer;
            BiomeAt biomeAt;
            HeightAt heightAt;
            try
            {
                renderer = _getRenderer(gen);
                // Delegates bound to the renderer instance avoid a reflection call for each of the
                // 2048 × 2048 points.
                biomeAt = (BiomeAt)Delegate.CreateDelegate(typeof(BiomeAt), renderer, _rendererBiome);
                heightAt = (HeightAt)Delegate.CreateDelegate(typeof(HeightAt), renderer, _rendererHeight);
            }
            catch (Exception ex)
            {
                _log.LogInfo("Biome map: filled the usual way (Riverheim's map lookups: " +
                             ex.GetType().Name + ": " + ex.Message + ").");
                return true;
            }

            Stopwatch sw = Stopwatch.StartNew();
            AltBiomeWorldData data = new AltBiomeWorldData(2048);
            data.dt = System.DateTime.Now;
            Heightmap.BiomeIndex[,] points = data.PointBiomes;
            float[,] heights = data.PointHeights;
            Heightmap.BiomeIndex ocean = BiomeHelpers.ToBiomeIndex(Heightmap.Biome.Ocean);
            try
            {
                // Each row j is written by one thread only, so the shared arrays need no locking.
                Parallel.For(0, 2048, j =>
                {
                    float wy = AltBiomeWorldData.MapSpaceToWorldSpace(j);
                    for (int i = 0; i < 2048; i++)
                    {
                        // Far outside the world: deep ocean, without the
                        // lookups.
                        float wx = AltBiomeWorldData.MapSpaceToWorldSpace(i);
                        Vector2 pw;
                        pw.x = wx; pw.y = wy;
                        // 1.1025E+08 is 10500 squared: points beyond a radius of 10500 world units
                        // get ocean at -1000 directly.
                        if (pw.sqrMagnitude > 1.1025E+08f)
                        {
                            points[i, j] = ocean;
                            heights[i, j] = -1000f;
                            continue;
                        }
                        points[i, j] = BiomeHelpers.ToBiomeIndex(biomeAt(pw.x, pw.y));
                        heights[i, j] = heightAt(pw.x, pw.y, out _);
                    }
                });
            }
            catch (Exception ex)
            {
                // Parallel.For wraps worker exceptions; the first inner one names the cause.
                Exception cause = (ex as AggregateException)?.InnerException ?? ex;
                _log.LogWarning("Biome map: parallel fill failed (" + cause.GetType().Name + ": " +
                                cause.Message + "); filling it the usual way.");
                // Nothing is assigned to the world before this point, so the usual fill starts
                // clean.
                return true;
            }
            data.PointsGenerated = true;
            world.m_biomeData = data;
            // m_world is private; the field reference sets the back-link that the returned data
            // otherwise lacks.
            _dataWorld(data) = world;
            _log.LogInfo("Biome map: filled on " + Environment.ProcessorCount + " threads in " +
                         sw.Elapsed.TotalSeconds.ToString("0.00") + " s.");
            return false;
        }
    }
}
