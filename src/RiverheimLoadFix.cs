/*
 * Starts worldhalla's world generation task before WorldGenerator.Pregenerate asks for it, and
 * hands that task over once Pregenerate does ask. Resolve binds worldhalla's types by reflection,
 * and ApplyHeadStart installs the patches. Three static fields carry the state between the
 * patches: _pending is the early build waiting to be claimed, _generating is the world whose
 * Pregenerate is running, and _lastGuess is a client's build that is kept across leaving a server.
 * A build is started by SetServerPostfix or SetServerHostPostfix. PregeneratePrefix then sets
 * _generating, StartTaskPrefix hands the build over or cancels it, and PregenerateFinalizer
 * cancels whatever was left unclaimed.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace ValPerfPatcher
{
    // Riverheim (and any other world whose generation worldhalla builds) is built by worldhalla's world
    // generation task, which is started from WorldGenerator.Pregenerate. This starts that task earlier
    // and hands it over when the game asks for it:
    //
    // * A host knows its world when ZNet.SetServer is called.
    //
    // * A client remembers the world of each server it has joined, and starts building it when
    //   ZNet.SetServerHost is called for that server again.
    //
    // The early task is only used when world, generator, seed and settings match; otherwise it is
    // cancelled and the world is built normally.
    internal static class RiverheimLoadFix
    {
        public const string TargetGuid = "dev.gurebu.riverheim.stable";
        public const string WorldhallaGuid = "dev.gurebu.worldhalla";
        internal const string MonitorPrefix = "braterix.ValPerfMonitor";

        private static ManualLogSource _log;

        /// <summary>
        /// Set once the Worldhalla assembly is found. Later Resolve calls then return at once,
        /// reporting success only while _getState is still bound.
        /// </summary>
        internal static Assembly _worldhalla;
        internal static Func<WorldGenerator, object> _getState;
        internal static Type _stateType;

        /// <summary>
        /// These stay null when only the state part resolved. ApplyHeadStart checks _startTask to
        /// tell that case apart.
        /// </summary>
        private static Func<World, object> _getBinding;
        private static Type _compatibleBinding;
        private static PropertyInfo _bindingGenerator;
        private static PropertyInfo _bindingSettings;
        private static PropertyInfo _generatorGuid;
        private static PropertyInfo _completion;
        private static MethodInfo _findByGuid;
        private static MethodInfo _loadSettings;
        private static MethodInfo _saveSettings;
        private static MethodInfo _startTask;
        private static MethodInfo _cancelTask;

        /// <summary>
        /// One early build: the inputs it was started with, its task and when it started.
        /// </summary>
        private sealed class Pending
        {
            /// <summary>
            /// Set only for a host build and null for a join build. StartTaskPrefix uses this to
            /// choose between comparing by reference and comparing by name and uid.
            /// </summary>
            public World World;
            // Join remembers the target before ZNet has it, so it compares name, uid and seed.
            public string Key;
            public string Name;
            public long Uid;
            public int Seed;
            public object Generator;
            public object Settings;
            /// <summary>
            /// The settings blob, compared with the requested settings when they are a different
            /// object.
            /// </summary>
            public byte[] SettingsBytes;
            public object Task;
            public Stopwatch Started;
        }

        /// <summary>
        /// The build waiting for StartTaskPrefix. It is cleared when it is handed over or dropped,
        /// and by the finalizer.
        /// </summary>
        private static Pending _pending;
        /// <summary>
        /// Non-null only while Pregenerate runs. Outside that window StartTaskPrefix lets every
        /// Start call through.
        /// </summary>
        private static World _generating;
        /// <summary>
        /// The last join build. SetServerPostfix does not cancel it, so the build can still be
        /// reused if the same server is joined again.
        /// </summary>
        private static Pending _lastGuess;

        // Set while StartBuild calls Start itself, so the prefix lets that call through.
        [ThreadStatic]
        private static bool _ownStart;

        // Null when the game's join code could not be patched.
        private static string _joinsFile;
        /// <summary>
        /// The largest number of rows the remembered-worlds file keeps. Rows past it, the oldest
        /// ones, are cut off.
        /// </summary>
        private const int MaxRemembered = 20;

        /// <summary>
        /// Returns true once GetState is bound. It also returns true when the head-start members
        /// could not be bound, and then _startTask stays null.
        /// </summary>
        internal static bool Resolve()
        {
            if (_worldhalla != null)
            {
                return _getState != null;
            }
            // Matches the loaded assembly by its simple name only.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "Worldhalla")
                {
                    _worldhalla = a;
                    break;
                }
            }
            if (_worldhalla == null)
            {
                return false;
            }
            try
            {
                Type ext = _worldhalla.GetType("Worldhalla.Plugin.Core.Extensions.WorldGeneratorExtension", false);
                Type wrapper = _worldhalla.GetType("Worldhalla.Plugin.Core.WorldStateWrapper", false);
                MethodInfo get = ext?.GetMethod("GetState", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(WorldGenerator) }, null);
                // Checking the return type keeps the state part from binding to a method with a
                // different shape.
                if (get == null || wrapper == null || get.ReturnType != wrapper)
                {
                    return false;
                }
                _stateType = wrapper;
                _getState = g => get.Invoke(null, new object[] { g });

                Type worldExt = _worldhalla.GetType("Worldhalla.Plugin.Core.Extensions.WorldExtension", false);
                Type binding = _worldhalla.GetType("Worldhalla.Plugin.Core.GeneratorBinding", false);
                Type compat = _worldhalla.GetType("Worldhalla.Plugin.Core.CompatibleGeneratorBinding", false);
                Type registered = _worldhalla.GetType("Worldhalla.Plugin.Core.RegisteredGenerator", false);
                Type registry = _worldhalla.GetType("Worldhalla.Plugin.Core.Registry", false);
                Type iSettings = _worldhalla.GetType("Worldhalla.API.Settings.ISettings", false);
                Type taskType = _worldhalla.GetType("Worldhalla.Plugin.Core.WorldGenerationTask", false);
                // When any head-start type is missing, the state part still counts as resolved.
                if (worldExt == null || binding == null || compat == null || registered == null
                    || registry == null || iSettings == null || taskType == null)
                {
                    return true; // State fix only
                }
                MethodInfo getBinding = worldExt.GetMethod("GetGenerator", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(World) }, null);
                PropertyInfo bindingGenerator = compat.GetProperty("Generator", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo bindingSettings = compat.GetProperty("GeneratorSettings", BindingFlags.Public | BindingFlags.Instance);
                PropertyInfo guid = registered.GetProperty("Guid", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo findByGuid = registry.GetMethod("FindByGuid", BindingFlags.Public | BindingFlags.Static,
                    null, new[] { typeof(string), registered.MakeByRefType() }, null);
                MethodInfo loadSettings = registered.GetMethod("LoadSettings", BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(byte[]) }, null);
                MethodInfo saveSettings = iSettings.GetMethod("SaveToBinaryBlob", Type.EmptyTypes);
                MethodInfo startTask = taskType.GetMethod("Start", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { registered, typeof(int), iSettings }, null);
                PropertyInfo completion = taskType.GetProperty("Completion", BindingFlags.Public | BindingFlags.Instance);
                MethodInfo cancelTask = taskType.GetMethod("Cancel", BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                // Every signature is checked before anything is assigned, so a single mismatch
                // leaves all of the head-start fields null.
                if (getBinding?.ReturnType != binding || bindingGenerator?.PropertyType != registered
                    || bindingSettings?.PropertyType != iSettings || guid?.PropertyType != typeof(string)
                    || findByGuid?.ReturnType != typeof(bool) || loadSettings?.ReturnType != iSettings
                    || saveSettings?.ReturnType != typeof(byte[]) || startTask?.ReturnType != taskType
                    || completion == null || !typeof(Task).IsAssignableFrom(completion.PropertyType) || cancelTask == null)
                {
                    return true;
                }
                _getBinding = w => getBinding.Invoke(null, new object[] { w });
                _compatibleBinding = compat;
                _bindingGenerator = bindingGenerator;
                _bindingSettings = bindingSettings;
                _generatorGuid = guid;
                _findByGuid = findByGuid;
                _loadSettings = loadSettings;
                _saveSettings = saveSettings;
                _startTask = startTask;
                _completion = completion;
                _cancelTask = cancelTask;
                return true;
            }
            catch (Exception e)
            {
                // _getState is nulled but _worldhalla stays set, so every later Resolve call
                // returns false.
                _log?.LogDebug("Worldhalla: lookup failed: " + e.Message);
                _getState = null;
                return false;
            }
        }

        /// <summary>
        /// Returns null on success, or a reason why the fix was not applied.
        /// </summary>
        public static string ApplyHeadStart(Harmony harmony, ManualLogSource log)
        {
            _log = log;
            if (!Resolve())
            {
                return "Worldhalla's code has changed since this fix was written";
            }
            if (_startTask == null)
            {
                return "Worldhalla's world builder has changed since this fix was written";
            }
            MethodInfo setServer = AccessTools.Method(typeof(ZNet), nameof(ZNet.SetServer),
                new[] { typeof(bool), typeof(bool), typeof(bool), typeof(string), typeof(string), typeof(World) });
            MethodInfo target = AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.Pregenerate), Type.EmptyTypes);
            if (setServer == null || target == null)
            {
                return "the game's world start code has changed since this fix was written";
            }
            // The patches are useful only while worldhalla itself prefixes Pregenerate, because
            // that prefix is where its task gets started.
            if (!HasPrefix(target, WorldhallaGuid))
            {
                return "Worldhalla no longer builds its worlds in WorldGenerator.Pregenerate";
            }
            harmony.Patch(setServer, null, new HarmonyMethod(typeof(RiverheimLoadFix), nameof(SetServerPostfix)));
            // Priority.First makes _generating set before worldhalla's prefix calls Start. The
            // finalizer runs even when Pregenerate throws, and it returns the original exception
            // so that it still propagates.
            harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(RiverheimLoadFix), nameof(PregeneratePrefix)) { priority = Priority.First },
                finalizer: new HarmonyMethod(typeof(RiverheimLoadFix), nameof(PregenerateFinalizer)));
            // Intercepts worldhalla's own Start call so the early task can be returned in its
            // place.
            harmony.Patch(_startTask, prefix: new HarmonyMethod(typeof(RiverheimLoadFix), nameof(StartTaskPrefix)));

            MethodInfo[] join = {
                AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.SetServerHost), new[] { typeof(string) }),
                AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.SetServerHost), new[] { typeof(ulong) }),
                AccessTools.DeclaredMethod(typeof(ZNet), nameof(ZNet.SetServerHost), new[] {
                    typeof(string), typeof(int), typeof(OnlineBackendType) })
            };
            // If any overload is missing, none of them is patched. _joinsFile then stays null,
            // which turns Remember and ReadRemembered into no-ops.
            if (Array.IndexOf(join, null) >= 0)
            {
                _log.LogInfo("Worldhalla: early build when joining a server is off (the game's join code has changed); hosting is unaffected.");
                return null;
            }
            _joinsFile = Path.Combine(Path.Combine(Paths.CachePath, "ValPerfPatcher"), "worldhalla-server-worlds.txt");
            foreach (MethodInfo m in join)
            {
                harmony.Patch(m, null, new HarmonyMethod(typeof(RiverheimLoadFix), nameof(SetServerHostPostfix)));
            }
            return null;
        }

        /// <summary>
        /// Looks for a prefix on the method whose Harmony owner id equals the given id.
        /// </summary>
        internal static bool HasPrefix(MethodBase method, string owner)
        {
            Patches info = Harmony.GetPatchInfo(method);
            if (info == null)
            {
                return false;
            }
            foreach (Patch p in info.Prefixes)
            {
                if (p.owner == owner)
                {
                    return true;
                }
            }
            return false;
        }

        // The settings' binary blob, which a remembered world stores and settings are compared by.
        private static byte[] Bytes(object settings)
            => settings == null ? Array.Empty<byte>() : (byte[])_saveSettings.Invoke(settings, null) ?? Array.Empty<byte>();

        /// <summary>
        /// Neither argument is ever null, because Bytes returns an empty array in place of null.
        /// </summary>
        private static bool SameBytes(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A null task means there is nothing to cancel. Any error from cancelling is ignored.
        /// </summary>
        private static void Drop(Pending p)
        {
            if (p == null || p.Task == null)
            {
                return;
            }
            try
            {
                _cancelTask.Invoke(p.Task, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Callers pass only builds that StartBuild stored, and those always have a task.
        /// </summary>
        private static Task Completion(Pending p)
            => (Task)_completion.GetValue(p.Task, null);

        private static void SetServerPostfix(bool server, World world)
        {
            try
            {
                // Clearing first means each SetServer call starts with no pending build. A host
                // build for an earlier world gets cancelled here.
                Pending stale = _pending;
                _pending = null;
                if (stale != null && !ReferenceEquals(stale, _lastGuess))
                {
                    // An early build for a world that is no longer being started.
                    Drop(stale);
                }
                // Only a host with a real world gets a build: the menu world and seed 0 are
                // skipped.
                if (!server || world == null || world.m_menu || world.m_seed == 0)
                {
                    return;
                }
                object binding = _getBinding(world);
                // Only a CompatibleGeneratorBinding carries the generator and settings that Start
                // needs.
                if (binding == null || !_compatibleBinding.IsInstanceOfType(binding))
                {
                    return;
                }
                object generator = _bindingGenerator.GetValue(binding, null);
                if (generator == null)
                {
                    return;
                }
                object settings = _bindingSettings.GetValue(binding, null);
                StartBuild(new Pending
                {
                    World = world,
                    Seed = world.m_seed,
                    Generator = generator,
                    Settings = settings,
                    SettingsBytes = Bytes(settings),
                }, world.m_name);
            }
            catch (Exception e)
            {
                _pending = null;
                _log.LogWarning("Worldhalla: early world build not started (" + e.GetType().Name + ": " + e.Message + "); it is built at the usual time.");
            }
        }

        // World, seed and settings are checked again when the game asks for the task.
        private static void StartBuild(Pending p, string worldName)
        {
            // [ThreadStatic] limits the bypass to this thread's own Start call.
            _ownStart = true;
            try
            {
                p.Task = _startTask.Invoke(null, new object[] { p.Generator, p.Seed, p.Settings });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Unwraps the reflection wrapper so the caller's log shows the real exception
                // type.
                throw e.InnerException;
            }
            finally
            {
                _ownStart = false;
            }
            // Without a task the world is built at the usual time.
            if (p.Task == null)
            {
                return;
            }
            p.Started = Stopwatch.StartNew();
            // _pending is set only once a task exists, so later code may rely on p.Task being
            // non-null.
            _pending = p;
            _log.LogInfo(string.Format("Worldhalla: started building world '{0}' ({1}) early, while the game loads.",
                worldName, _generatorGuid.GetValue(p.Generator, null)));
        }

        // Only acts while no ZNet exists yet, that is when a join is started from the menu.
        private static void SetServerHostPostfix()
        {
            try
            {
                // A non-null ZNet means a game is already running, so this is not a join started
                // from the menu.
                if (ZNet.instance != null)
                {
                    return;
                }
                string key = ZNet.GetServerString(true);
                // A pending build with no World came from a join that is already being built.
                if (_pending != null && _pending.World == null)
                {
                    return; // Already building this join
                }
                Pending last = _lastGuess;
                // Reuses the previous join build when the same server is joined again, unless that
                // build has faulted.
                if (last != null && last.Key == key && !Completion(last).IsFaulted)
                {
                    _pending = last; // This world's build survived leaving the last one
                    return;
                }
                // Rows come most recent first. Only the first row with this key is used, and the
                // method returns after it whether or not a build starts.
                foreach (string[] s in ReadRemembered())
                {
                    if (s[0] != key)
                    {
                        continue;
                    }
                    // args[1] is the out parameter that FindByGuid fills with the registered
                    // generator.
                    object[] args = { s[4], null };
                    if (!(bool)_findByGuid.Invoke(null, args))
                    {
                        return; // The remembered generator is not registered
                    }
                    // The row fields are key, name, seed, uid, generator guid and base64 settings.
                    // For example, a row "k\tMyWorld\t123\t456\tg\tAQI=" gives Seed 123, Uid 456
                    // and the bytes {1, 2}.
                    byte[] bytes = Convert.FromBase64String(s[5]);
                    Pending p = new Pending
                    {
                        Key = key,
                        Name = s[1],
                        Seed = int.Parse(s[2], CultureInfo.InvariantCulture),
                        Uid = long.Parse(s[3], CultureInfo.InvariantCulture),
                        Generator = args[1],
                        SettingsBytes = bytes,
                        Settings = _loadSettings.Invoke(args[1], new object[] { bytes }),
                    };
                    StartBuild(p, s[1]);
                    // Only when StartBuild actually stored a task does the new build replace the
                    // previous guess, and the previous one is cancelled.
                    if (ReferenceEquals(_pending, p))
                    {
                        if (last != null)
                        {
                            Drop(last);
                        }
                        _lastGuess = p;
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                // Bad row contents, such as a seed that does not parse or broken base64, end here
                // and the world is built normally.
                _pending = null;
                Exception cause = (e as TargetInvocationException)?.InnerException ?? e;
                _log.LogWarning("Worldhalla: early world build for this server not started (" + cause.GetType().Name + ": " + cause.Message + "); it is built at the usual time.");
            }
        }

        /// <summary>
        /// Returns no rows when joins are off or the file does not exist. Lines without exactly six
        /// tab-separated fields are skipped.
        /// </summary>
        private static List<string[]> ReadRemembered()
        {
            List<string[]> rows = new List<string[]>();
            if (_joinsFile == null || !File.Exists(_joinsFile))
            {
                return rows;
            }
            foreach (string line in File.ReadAllLines(_joinsFile))
            {
                string[] f = line.Split('\t');
                if (f.Length == 6)
                {
                    rows.Add(f);
                }
            }
            return rows;
        }

        // Stores the world a joined server uses, most recent first, so the next join can build it early.
        private static void Remember(World world)
        {
            // Only a client records worlds, and only while a ZNet exists.
            if (_joinsFile == null || ZNet.instance == null || ZNet.instance.IsServer())
            {
                return;
            }
            try
            {
                if (world == null || world.m_seed == 0)
                {
                    return;
                }
                object binding = _getBinding(world);
                if (binding == null || !_compatibleBinding.IsInstanceOfType(binding))
                {
                    return;
                }
                object generator = _bindingGenerator.GetValue(binding, null);
                if (generator == null)
                {
                    return;
                }
                string key = ZNet.GetServerString(true);
                string[] fields = {
                    key,
                    world.m_name,
                    world.m_seed.ToString(CultureInfo.InvariantCulture),
                    world.m_uid.ToString(CultureInfo.InvariantCulture),
                    (string)_generatorGuid.GetValue(generator, null),
                    Convert.ToBase64String(Bytes(_bindingSettings.GetValue(binding, null))),
                };
                List<string[]> rows = ReadRemembered();
                // When the newest row already matches exactly, the file is left unwritten.
                if (rows.Count > 0 && string.Join("\t", rows[0]) == string.Join("\t", fields))
                {
                    return;
                }
                // Each key keeps at most one row: the old one is removed and the new one goes
                // first. If 20 other keys are already stored, the list reaches 21 rows and the
                // last row is cut off.
                rows.RemoveAll(r => r[0] == key);
                rows.Insert(0, fields);
                if (rows.Count > MaxRemembered)
                {
                    rows.RemoveRange(MaxRemembered, rows.Count - MaxRemembered);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_joinsFile));
                List<string> lines = new List<string>();
                foreach (string[] r in rows)
                {
                    lines.Add(string.Join("\t", r));
                }
                File.WriteAllLines(_joinsFile, lines.ToArray());
            }
            catch (Exception e)
            {
                _log.LogWarning("Worldhalla: could not remember this server's world (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        private static void PregeneratePrefix(WorldGenerator __instance)
        {
            // Marks the world being generated, so StartTaskPrefix accepts handovers only inside
            // this call.
            _generating = __instance.m_world;
            Remember(_generating);
        }

        /// <summary>
        /// Any build not claimed during Pregenerate is cancelled, and it is cleared from _lastGuess
        /// too so it cannot be reused.
        /// </summary>
        private static Exception PregenerateFinalizer(Exception __exception)
        {
            _generating = null;
            Pending leftover = _pending;
            _pending = null;
            if (leftover != null)
            {
                if (ReferenceEquals(leftover, _lastGuess))
                {
                    _lastGuess = null;
                }
                Drop(leftover);
            }
            return __exception;
        }

        // Hands the early task over instead of starting another when it was built for the same world,
        // generator, seed and settings.
        private static bool StartTaskPrefix(object generator, int seed, object settings, ref object __result)
        {
            if (_ownStart)
            {
                return true;
            }
            Pending p = _pending;
            World world = _generating;
            if (p == null || world == null)
            {
                return true;
            }
            // Cleared before the checks so a build is offered only once, whatever the outcome.
            _pending = null;
            _lastGuess = null;
            try
            {
                bool sameWorld = p.World != null
                    ? ReferenceEquals(p.World, world)
                    : p.Name == world.m_name && p.Uid == world.m_uid; // Join: compared by name and uid
                // The seed must match both the world's seed and the seed Start was asked for.
                if (!sameWorld || !ReferenceEquals(p.Generator, generator) || p.Seed != world.m_seed || seed != p.Seed)
                {
                    _log.LogInfo("Worldhalla: the early build was for another world; building normally.");
                    Drop(p);
                    return true;
                }
                // The same settings object counts as a match. Otherwise the saved blobs have to be
                // equal byte for byte.
                if (!ReferenceEquals(settings, p.Settings) && !SameBytes(Bytes(settings), p.SettingsBytes))
                {
                    _log.LogInfo("Worldhalla: world settings changed after the early build started; building normally.");
                    Drop(p);
                    return true;
                }
                Task completion = Completion(p);
                // A faulted or cancelled task is already finished, so it is not dropped, and Start
                // builds a fresh one.
                if (completion.IsFaulted || completion.IsCanceled)
                {
                    Exception e = completion.Exception?.InnerException;
                    _log.LogWarning("Worldhalla: early build failed (" + (e == null ? "cancelled" : e.GetType().Name + ": " + e.Message) + "); building normally.");
                    return true;
                }
                __result = p.Task;
                if (completion.IsCompleted)
                {
                    _log.LogInfo(string.Format("Worldhalla: early build used (it was already finished, {0:0.0} s after it started).", p.Started.Elapsed.TotalSeconds));
                }
                else
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    ManualLogSource log = _log;
                    // The continuation measures time from the handover, so it logs how long the
                    // load itself waited.
                    completion.ContinueWith(t => log.LogInfo(
                        t.Status == TaskStatus.RanToCompletion
                            ? string.Format("Worldhalla: early build used (the world load waited {0:0.0} s for the rest).", sw.Elapsed.TotalSeconds)
                            : "Worldhalla: early build failed after it was handed over; the world generator reports the error."));
                }
                return false;
            }
            catch (Exception e)
            {
                // Also covers exceptions thrown from the reflected Completion and SaveToBinaryBlob
                // calls. The build is cancelled and Start runs as usual.
                Exception cause = (e as TargetInvocationException)?.InnerException ?? e;
                _log.LogWarning("Worldhalla: early build not used (" + cause.GetType().Name + ": " + cause.Message + "); building normally.");
                Drop(p);
                return true;
            }
        }
    }
}
