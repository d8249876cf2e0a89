/*
 * Times a character save and the steps it runs through. Each step gets a first-priority prefix
 * that records a timestamp and a last-priority postfix that adds the elapsed ticks and a call to a
 * shared table keyed by the original method. Measure patches, runs the save a few times, reports
 * each run and then unpatches in its finally block. Begin patches and End reports and unpatches,
 * so saves the game runs in between are timed. Patch unpatches first, so repeated calls do not
 * stack patches.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;

namespace ValPerfPatcher;

// times a character save and each step it runs through, by patching those steps only while measuring
public static class SaveTiming
{
    /// <summary>
    /// UnpatchAll with this id removes only the patches made under it, so patches made by other code on
    /// the same methods stay in place.
    /// </summary>
    public const string HarmonyId = "braterix.ValPerfPatcher.SaveTiming";

    /// <summary>
    /// Non-null only while patches are in place; End treats null as not timing.
    /// </summary>
    private static Harmony _harmony;
    private static List<string> _missing;
    private static bool _syncTimed;

    /// <summary>
    /// Times are inclusive, so a step's ticks also hold the ticks of the timed steps it calls.
    /// </summary>
    private static readonly Dictionary<MethodBase, Stat> _stats = new Dictionary<MethodBase, Stat>();

    // type and method of every step that is timed; ".ctor" stands for the instance constructors
    private static readonly string[][] Steps =
    {
        new[] { "Game", "SavePlayerProfile" },
        new[] { "Game", "UpdateSaving" },
        new[] { "ZNet", "EnoughDiskSpaceAvailable" },
        new[] { "ZNet", "Save" },
        new[] { "SystemResourceManager", "PushIsInLoadingScreen" },
        new[] { "SystemResourceManager", "PopIsInLoadingScreen" },
        new[] { "FileHelpers", "Mount" },
        new[] { "FileHelpers", "Unmount" },
        new[] { "PlayerProfile", "SavePlayerData" },
        new[] { "Player", "Save" },
        new[] { "Inventory", "Save" },
        new[] { "Skills", "Save" },
        new[] { "Minimap", "SaveMapData" },
        new[] { "Minimap", "GetMapData" },
        new[] { "PlayerProfile", "SaveLogoutPoint" },
        new[] { "FileHelpers", "OperationExceedsCloudCapacity" },
        new[] { "PlayerProfile", "Save" },
        new[] { "PlayerProfile", "SavePlayerToDisk" },
        new[] { "Hud", "ProfileSaveStarted" },
        new[] { "Hud", "ProfileSaveFinished" },
        new[] { "SaveSystem", "PreSaveCloudChecksAndOperations" },
        new[] { "SaveSystem", "CheckMove" },
        new[] { "SaveCollection", "Reload" },
        new[] { "ZPackage", "GenerateHash" },
        new[] { "ZPackage", "GetArray" },
        new[] { "FileWriter", ".ctor" },
        new[] { "FileWriter", "Finish" },
        new[] { "FileHelpers", "ReplaceOldFile" },
        new[] { "ZNet", "ConsiderAutoBackup" },
        new[] { "SaveSystem", "ConsiderBackup" },
    };

    /// <summary>
    /// Ticks are Stopwatch timestamp ticks, converted to milliseconds only when printed.
    /// </summary>
    private sealed class Stat
    {
        public int Calls;
        public long Ticks;
    }

    /// <summary>
    /// Needs a loaded world with a local player and minimap. The times value is clamped to 1..10,
    /// so 25 gives 10 runs and 0 gives one.
    /// </summary>
    public static string Measure(int times = 3)
    {
        if (Game.instance == null || Player.m_localPlayer == null || Minimap.instance == null)
            return "not in a world";
        times = System.Math.Max(1, System.Math.Min(times, 10));
        try
        {
            Patch();
            var sb = new StringBuilder();
            for (int run = 1; run <= times; run++)
            {
                // Cleared per run so each line shows only that run's steps.
                _stats.Clear();
                long memoryBefore = System.GC.GetTotalMemory(false);
                var watch = Stopwatch.StartNew();
                // This call runs through the patched steps, which fill _stats.
                Game.instance.SavePlayerProfile(false, false);
                double ms = watch.Elapsed.TotalMilliseconds;
                // A heap difference without forcing a collection; a collection during the save
                // lowers it, hence "about".
                double mb = (System.GC.GetTotalMemory(false) - memoryBefore) / 1048576d;
                sb.Append($"save {run}: {ms:F1} ms, about {mb:F1} MB allocated |");
                AppendStats(sb);
                sb.AppendLine();
            }
            AppendNotes(sb);
            return sb.ToString();
        }
        catch (System.Exception ex)
        {
            return "failed: " + ex;
        }
        finally
        {
            // Runs on success and on failure, so no patches outlive Measure.
            Unpatch();
        }
    }

    public static string Begin()
    {
        try
        {
            // Patches stay in place until End is called.
            Patch();
            return "timing character saves; read with End";
        }
        catch (System.Exception ex)
        {
            // Removes any patches made before the failure.
            Unpatch();
            return "failed: " + ex;
        }
    }

    public static string End()
    {
        if (_harmony == null)
            return "not timing (call Begin first)";
        var sb = new StringBuilder("since Begin:");
        // Stats are read before Unpatch, because Unpatch clears them.
        AppendStats(sb);
        sb.AppendLine();
        AppendNotes(sb);
        Unpatch();
        return sb.ToString();
    }

    private static void Patch()
    {
        Unpatch();
        _harmony = new Harmony(HarmonyId);
        // First and Last make the timing wrap other patches on the same method, so their cost is
        // counted too.
        var start = new HarmonyMethod(typeof(SaveTiming), nameof(Start)) { priority = Priority.First };
        var stop = new HarmonyMethod(typeof(SaveTiming), nameof(Stop)) { priority = Priority.Last };
        _missing = new List<string>();
        foreach (var step in Steps)
        {
            // A step type is looked up in the game's assembly first, then in the assembly holding
            // FileHelpers.
            var type = typeof(Game).Assembly.GetType(step[0]) ?? typeof(FileHelpers).Assembly.GetType(step[0]);
            List<MethodBase> methods;
            if (type == null)
                methods = new List<MethodBase>();
            else if (step[1] == ".ctor")
                methods = AccessTools.GetDeclaredConstructors(type).Where(ctor => !ctor.IsStatic).Cast<MethodBase>().ToList();
            else
                methods = AccessTools.GetDeclaredMethods(type).Where(method => method.Name == step[1] && !method.IsAbstract).Cast<MethodBase>().ToList();
            // Unresolved steps are only reported, not treated as errors.
            if (methods.Count == 0)
                _missing.Add(step[0] + "." + step[1]);
            foreach (var method in methods)
                _harmony.Patch(method, start, stop);
        }
        // Patched in addition to the Steps list, so it never shows up under "not found".
        _harmony.Patch(AccessTools.Method(typeof(MapSaveFix), "UpdatePostfix"), start, stop);
        // The achievement sync is timed only when a concrete Synchronize method is found.
        var sync = AchievementSynchronize();
        _syncTimed = sync != null;
        if (sync != null)
            _harmony.Patch(sync, start, stop);
    }

    private static void Unpatch()
    {
        _harmony?.UnpatchAll(HarmonyId);
        _harmony = null;
        _stats.Clear();
    }

    private static void AppendStats(StringBuilder sb)
    {
        foreach (var entry in _stats.OrderByDescending(pair => pair.Value.Ticks))
        {
            // For example, 250000 ticks at a frequency of 10000000 gives 25 ms; anything under
            // 0.05 ms would print as 0.0 and is skipped.
            double ms = entry.Value.Ticks * 1000d / Stopwatch.Frequency;
            if (ms < 0.05) continue;
            sb.Append($" {entry.Key.DeclaringType?.Name}.{entry.Key.Name} {ms:F1}");
            if (entry.Value.Calls > 1)
                sb.Append($" (x{entry.Value.Calls})");
            sb.Append(';');
        }
    }

    private static void AppendNotes(StringBuilder sb)
    {
        if (_missing != null && _missing.Count > 0)
            sb.AppendLine("not found: " + string.Join(", ", _missing));
        if (!_syncTimed)
            sb.AppendLine("achievement sync not timed (no platform achievement manager)");
    }

    // the platform achievement manager's Synchronize, if the running platform has a concrete one
    private static MethodInfo AchievementSynchronize()
    {
        try
        {
            var manager = AccessTools.TypeByName("Splatform.PlatformManager") ?? AccessTools.TypeByName("PlatformManager");
            var platform = manager == null ? null : AccessTools.Property(manager, "DistributionPlatform")?.GetValue(null);
            var achievements = platform == null ? null : AccessTools.Property(platform.GetType(), "AchievementManager")?.GetValue(platform);
            var sync = achievements == null ? null : AccessTools.Method(achievements.GetType(), "Synchronize", System.Type.EmptyTypes);
            // Methods without a body cannot be patched, so they are treated as not found.
            return sync != null && !sync.IsAbstract && sync.GetMethodBody() != null ? sync : null;
        }
        catch
        {
            // Any reflection failure here just leaves the sync untimed.
            return null;
        }
    }

    private static void Start(out long __state)
    {
        // Harmony passes this value to Stop's __state parameter for the same call.
        __state = Stopwatch.GetTimestamp();
    }

    private static void Stop(long __state, MethodBase __originalMethod)
    {
        long elapsed = Stopwatch.GetTimestamp() - __state;
        // The first call of a method creates its entry.
        if (!_stats.TryGetValue(__originalMethod, out var stat))
            _stats[__originalMethod] = stat = new Stat();
        stat.Calls++;
        stat.Ticks += elapsed;
    }
}
