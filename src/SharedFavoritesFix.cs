using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    // Favourites set in one mod's menu are not set in a sorting or filtering
    // mod's too: each mod keeps its own list, per character, in its own save file.
    //
    // This does nothing itself. Each mod's code is left to do exactly what it has always
    // done - favouriting, saving to its own file, loading, resetting to defaults - and
    // this only changes what each of those sees: every such mod sees the favourites of
    // all of them, so changing one changes all without any change to code that this does
    // not know about.
    //
    // Which mods are such a set is worked out from the loaded assemblies rather than
    // named - several mods, sometimes whole copies of another's, share one - and each is
    // left alone if its favourites code no longer is what the fix was written against.
    internal static class SharedFavoritesFix
    {
        /// <summary>
        /// One mod's per-character favourites class, with the two sets Check found in it; the mod's
        /// name is used only in log lines.
        /// </summary>
        private sealed class Kind
        {
            public Type    Type;
            public FieldInfo Slots;
            public FieldInfo Items;
            public string  Mod;
        }

        private static ManualLogSource                  _log;
        private static bool                             _reportedDouble;
        /// <summary>
        /// Keyed by the exact type, because Join looks up config.GetType(). A subclass of a found
        /// type is therefore not joined.
        /// </summary>
        private static readonly Dictionary<Type, Kind>  Kinds    = new Dictionary<Type, Kind>();
        /// <summary>
        /// One shared pair of sets per character id, kept for the whole session. Every joined
        /// instance for that id holds these same two sets.
        /// </summary>
        private static readonly Dictionary<long, Shared> ByPlayer = new Dictionary<long, Shared>();
        /// <summary>
        /// Weakly keyed, so remembering a mod's instance does not keep it alive. The id is boxed
        /// because the table's values must be reference types.
        /// </summary>
        private static readonly ConditionalWeakTable<object, StrongBox<long>> Owner
            = new ConditionalWeakTable<object, StrongBox<long>>();

        private sealed class Shared
        {
            public HashSet<Vector2i> Slots;
            public HashSet<string>   Items;
            // the last save, and what it was about to overwrite: two mods saving the
            // same set for one character in the same frame come through here as one
            // change of one set rather than changes of each
            public Type            SavedBy;
            public HashSet<Vector2i> SavedSlots = new HashSet<Vector2i>();
            public HashSet<Vector2i> BeforeSlots = new HashSet<Vector2i>();
            public HashSet<string> SavedItems  = new HashSet<string>();
            public HashSet<string> BeforeItems = new HashSet<string>();
            // the frame of the last save; counting the same click again, as a second
            // toggle of two at once, would return it to what it was.
            public int SavedFrame = -1;
        }

        // Which mods' favourites this works with, and what it does to them - the
        // diagnostics say which are not, and why.
        // null when applied; otherwise why not.
        public static string Apply(Harmony harmony, ManualLogSource log)
        {
            _log = log;

            var unknown = new List<string>();
            // Several plugins can share one assembly; Distinct makes sure each assembly is scanned
            // only once.
            foreach (var asm in Chainloader.PluginInfos.Values
                .Where(p => p.Instance != null).Select(p => p.Instance.GetType().Assembly).Distinct())
            {
                if (asm == typeof(SharedFavoritesFix).Assembly) continue;
                Type[] types;
                // If some types fail to load, the ones that did load are still searched.
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types)
                {
                    var get = type.GetMethod("GetPlayerConfig", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                        new[] { typeof(long) }, null);
                    // A static GetPlayerConfig(long) that returns its own type marks a
                    // per-character favourites class.
                    if (get == null || get.ReturnType != type) continue;
                    Kind kind;
                    // For a type with no favourites fields, kind stays null and no reason is
                    // given, so the type is skipped without a warning.
                    var why = Check(type, out kind);
                    if (why != null) unknown.Add(Plugin.ModName(asm) + " (" + why + ")");
                    else if (kind != null) Kinds[type] = kind;
                }
            }
            foreach (var u in unknown)
                log.LogWarning("Shared favourites: left " + u + " alone; its favourites code has changed since this fix was written.");

            // With fewer than two such mods there is nothing to share, so nothing is patched.
            if (Kinds.Count < 2) return "not needed: " + (Kinds.Count == 0
                ? "no installed mod has favourites of this kind"
                : "only " + Kinds.Values.First().Mod + " has favourites of this kind");

            foreach (var kind in Kinds.Values)
            {
                var type = kind.Type;
                // Check has made sure this constructor and Save exist. Load and the reset are
                // patched only where they are present.
                harmony.Patch(AccessTools.DeclaredConstructor(type, new[] { typeof(long) }, false),
                    postfix: new HarmonyMethod(typeof(SharedFavoritesFix), nameof(CtorPostfix)));
                var load = AccessTools.DeclaredMethod(type, "Load", Type.EmptyTypes);
                if (load != null) harmony.Patch(load, postfix: new HarmonyMethod(typeof(SharedFavoritesFix), nameof(Rejoin)));
                var reset = AccessTools.DeclaredMethod(type, "ResetAllFavoriting", Type.EmptyTypes);
                if (reset != null) harmony.Patch(reset,
                    prefix: new HarmonyMethod(typeof(SharedFavoritesFix), nameof(ResetPrefix)),
                    postfix: new HarmonyMethod(typeof(SharedFavoritesFix), nameof(Rejoin)));
                // This prefix runs first, so any other prefix and the save itself see the set as
                // SavePrefix leaves it.
                harmony.Patch(AccessTools.DeclaredMethod(type, "Save", Type.EmptyTypes),
                    prefix: new HarmonyMethod(typeof(SharedFavoritesFix), nameof(SavePrefix)) { priority = Priority.First });

                // and the same for the instances already made before this ran
                foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // The mod's static Dictionary<long, T> fields hold instances made before the
                    // constructor patch. They are joined here, with their keys as character ids.
                    if (f.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(long), type)) continue;
                    // only ever Dictionary<long, T>, by the field's type
                    var instances = f.GetValue(null) as IDictionary;
                    if (instances == null) continue;
                    foreach (DictionaryEntry e in instances) Join(e.Value, (long)e.Key);
                }
            }
            log.LogInfo("Shared favourites: " + string.Join(", ", Kinds.Values.Select(k => k.Mod).OrderBy(n => n)) + " now use the same favourites.");
            return null;
        }

        // null when this mod's favourites code is what the fix was written against.
        private static string Check(Type type, out Kind kind)
        {
            kind = null;
            // the mod's "favourites" are the fields whose name mentions them; the mod
            // decides shape and meaning from the name, and so does this
            var all = type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(f => f.Name.IndexOf("favorit", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (all.Count == 0) return null; // nothing with favourites in it is left alone silently
            var slots = all.Where(f => f.FieldType == typeof(HashSet<Vector2i>)).ToList();
            var items = all.Where(f => f.FieldType == typeof(HashSet<string>)).ToList();
            // one such set each: the crafting menu's slots and items
            if (slots.Count != 1 || items.Count != 1) return "favourite sets";
            if (AccessTools.DeclaredConstructor(type, new[] { typeof(long) }, false) == null) return "constructor";
            if (AccessTools.DeclaredMethod(type, "Save", Type.EmptyTypes) == null) return "save";
            // ...and nothing of the mod's code (other than its constructors, load and
            // reset) assigns either of them: joined into another's, a set is edited in
            // place whenever this player's favouriting changes - reassigned anywhere
            // else, what the mod sees and what is shared stop being the same.
            var constructors = type.GetConstructors(BindingFlags.DeclaredOnly | BindingFlags.Instance
                | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Cast<MethodBase>().Concat(constructors))
            {
                // Abstract and extern methods have no body to read.
                if (m.GetMethodBody() == null) continue;
                List<CodeInstruction> code;
                try { code = PatchProcessor.GetOriginalInstructions(m); }
                catch { return "unreadable " + m.Name; }
                // Only direct stores to the two fields from this type's own methods are found.
                if (code.Any(c => c.opcode == OpCodes.Stfld && (Equals(c.operand, slots[0]) || Equals(c.operand, items[0]))))
                {
                    // Constructors, Load and ResetAllFavoriting may assign the sets, because a
                    // postfix rejoins after each of them.
                    if (!m.IsConstructor && m.Name != "Load" && m.Name != "ResetAllFavoriting") return "sets replaced in " + m.Name;
                }
            }
            kind = new Kind { Type = type, Slots = slots[0], Items = items[0], Mod = Plugin.ModName(type.Assembly) };
            return null;
        }

        // Every mod's favourites for one character are one list from here on.

        private static void CtorPostfix(object __instance, object[] __args)
        {
            // Only the long constructor is patched; any other call shape is ignored.
            if (__args == null || __args.Length != 1 || !(__args[0] is long)) return;
            Join(__instance, (long)__args[0]);
        }

        private static void Join(object config, long uid)
        {
            Kind kind;
            // A null instance, or one whose type is not in Kinds, keeps its own sets.
            if (config == null || !Kinds.TryGetValue(config.GetType(), out kind)) return;
            try
            {
                var slots = kind.Slots.GetValue(config) as HashSet<Vector2i>;
                var items = kind.Items.GetValue(config) as HashSet<string>;
                Shared set;
                if (!ByPlayer.TryGetValue(uid, out set))
                {
                    // a fresh shared set, filled from each instance's own sets below
                    set = new Shared { Slots = new HashSet<Vector2i>(), Items = new HashSet<string>() };
                    ByPlayer[uid] = set;
                }
                // Joining only adds. An instance's own favourites are merged in and nothing
                // already shared is removed: shared {a} plus own {b} gives {a, b}. Skipping the
                // shared set itself stops a rejoin from merging it into itself.
                if (slots != null && slots != set.Slots) set.Slots.UnionWith(slots);
                if (items != null && items != set.Items) set.Items.UnionWith(items);
                // The merged state counts as saved. A SavedFrame of -1 stops the next save from
                // being taken as a second save of an earlier click.
                set.SavedSlots.Clear(); set.SavedSlots.UnionWith(set.Slots);
                set.SavedItems.Clear(); set.SavedItems.UnionWith(set.Items);
                set.SavedFrame = -1;
                // From here on, the mod's fields are the shared sets, so its edits change them in
                // place.
                kind.Slots.SetValue(config, set.Slots);
                kind.Items.SetValue(config, set.Items);
                // Remove comes first because Add throws for a key already in the table.
                Owner.Remove(config);
                Owner.Add(config, new StrongBox<long>(uid));
            }
            catch (Exception e)
            {
                _log.LogWarning("Shared favourites: could not join " + kind.Mod + "'s favourites (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        /// <summary>
        /// Load and reset replace the mod's sets with new ones. An instance that was already joined
        /// is pointed back at the shared sets, and what it loaded is merged in.
        /// </summary>
        private static void Rejoin(object __instance)
        {
            StrongBox<long> uid;
            if (Owner.TryGetValue(__instance, out uid)) Join(__instance, uid.Value);
        }

        // a reset by one mod clears the favourites every mod shares for this player.
        private static void ResetPrefix(object __instance)
        {
            // The shared sets are cleared before the mod's reset, because Join only adds. Without
            // this, the rejoin after the reset would bring every old favourite back.
            StrongBox<long> uid;
            Shared set;
            if (!Owner.TryGetValue(__instance, out uid) || !ByPlayer.TryGetValue(uid.Value, out set)) return;
            set.Slots.Clear();
            set.Items.Clear();
        }

        // the shared set is what every set is saved as, not each one's own version of it.
        private static void SavePrefix(object __instance)
        {
            StrongBox<long> uid;
            Shared set;
            if (!Owner.TryGetValue(__instance, out uid) || !ByPlayer.TryGetValue(uid.Value, out set)) return;
            var saver = __instance.GetType();
            // Saves made in the same frame count as one click.
            var frame = Time.frameCount;
            // Worked case: X is not a favourite. Mod A adds it and saves {X}. Mod B, reacting to
            // the same key, removes it again, leaving {}, which equals what A's save was about to
            // overwrite. The set is put back to {X}.
            if (frame == set.SavedFrame && saver != set.SavedBy
                && set.Slots.SetEquals(set.BeforeSlots) && set.Items.SetEquals(set.BeforeItems))
            {
                // another mod's save of this same set, within the same frame: what the
                // first one saved is what this one should, independent of how the two
                // copied the game's set
                if (!set.Slots.SetEquals(set.SavedSlots) || !set.Items.SetEquals(set.SavedItems))
                {
                    set.Slots.Clear(); set.Slots.UnionWith(set.SavedSlots);
                    set.Items.Clear(); set.Items.UnionWith(set.SavedItems);
                    // Logged once per session.
                    if (!_reportedDouble) _log.LogInfo("Shared favourites: " + Kinds[saver].Mod + " and " + Kinds[set.SavedBy].Mod
                        + " both handled the same click (same key); counted once.");
                    _reportedDouble = true;
                    // Returning does not skip the mod's save: it still runs and writes the
                    // restored set. The record of A's save is kept, so a third mod in the same
                    // frame is handled the same way.
                    return;
                }
            }
            // The last save becomes what the next one overwrites. The old buffers are reused
            // rather than new sets being made on each save.
            Swap(ref set.BeforeSlots, ref set.SavedSlots);
            Swap(ref set.BeforeItems, ref set.SavedItems);
            set.SavedSlots.Clear(); set.SavedSlots.UnionWith(set.Slots);
            set.SavedItems.Clear(); set.SavedItems.UnionWith(set.Items);
            set.SavedBy    = saver;
            set.SavedFrame = frame;
        }

        private static void Swap<T>(ref T a, ref T b) { var t = a; a = b; b = t; }
    }
}
