/*
 * Registers a set of optional performance fixes, each behind an on/off entry in the "Fixes" config
 * section, and logs what became of each one. Awake and Start pass each fix through Apply. Apply
 * checks the config entry and, where a target mod is named, whether the chainloader knows that
 * mod. It then runs the fix's delegate and reads the string it returns. Report only records fixes
 * that EarlyPlugin placed before this plugin loaded, using the result strings EarlyPlugin exposes.
 * All fixes share one Harmony instance named with the plugin Guid. Two float settings are copied
 * into static interval fields and kept in sync when they change.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher
{
    /// <summary>
    /// The soft dependencies make BepInEx load these mods before this plugin when they are
    /// installed, so their plugin types can be resolved in Awake. Absent mods do not block loading.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("Azumatt.HearthBelow",               BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuExtendedPlayerInventory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn",                 BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("server_devcommands",                BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("vapok.mods.adventurebackpacks",     BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("org.bepinex.plugins.creaturelevelcontrol", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dev.gurebu.riverheim.stable",              BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("xyz.alcan.comfortcalc",                    BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("MidnightsFX.ValheimCommunityPatch",        BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("xtav1m.BetterMap",                         BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Guid is the plugin id and also the Harmony instance id, so every patch placed here is
        /// registered under this one owner id.
        /// </summary>
        public const string Guid = "valheimmods.ValPerfPatcher";
        public const string Name = "ValPerfPatcher";
        public const string Version = "1.0.10";

        /// <summary>
        /// The field keeps the instance created in Awake so that Start can place its patches with
        /// the same owner. Awake's lambdas capture the local copy instead.
        /// </summary>
        private Harmony _harmony;

        private void Awake()
        {
            // Assigning both at once lets the Awake lambdas close over a plain local while the
            // field stays available to Start.
            var harmony = _harmony = new Harmony(Guid);

            // A non-null target guid means Apply first checks that HearthBelow is installed. If it
            // is not, Apply logs "not installed" and never runs the lambda.
            Apply("HearthBelow: skip idle zone sorting",
                "Azumatt.HearthBelow",
                "HearthBelow sorts all of its terrain zones every frame, even when none has work " +
                "queued (~1 KB of garbage per frame). Skip the sort and the empty zone loop on " +
                "those frames; its distant-terrain and visibility updates still run every frame.",
                () => HearthBelowFix.Apply(harmony));

            Apply("AzuExtendedPlayerInventory: cache backpack check",
                "Azumatt.AzuExtendedPlayerInventory",
                "AzuEPI's Adventure Backpacks compatibility asks 'is this item a backpack?' several " +
                "times per frame, and each answer allocates (~2.5 KB of garbage per frame). Remember " +
                "the answer per item type.",
                () => AzuEpiBackpackFix.Apply(harmony));

            Apply("Jotunn: reuse gamepad button names",
                "com.jotunn.jotunn",
                "Jotunn builds the string \"Joy!\" + button name on every input check (~80 per frame, " +
                "~2.4 KB of garbage per frame). Reuse one cached string per button.",
                () => JotunnInputFix.Apply(harmony));

            // This fix shares a target guid with the first HearthBelow fix but has its own config
            // title, so the two can be switched off separately.
            Apply("HearthBelow: reuse dig preview fit",
                "Azumatt.HearthBelow",
                "While a digging tool is held, HearthBelow's dig preview fits its rings to the ground " +
                "every frame (up to 240 raycasts). While the aim stays put, reuse the last fit for up " +
                "to 0.2 s. The preview looks and works the same; its settings are untouched.",
                () => HearthBelowDigPreviewFix.Apply(harmony));

            Apply("Server Devcommands: reuse permission section name",
                "server_devcommands",
                "Every permission check (several per frame) lowercases the same section name into a " +
                "new string. Lowercase it once and reuse it.",
                () => DevcommandsPermissionFix.Apply(harmony));

            Apply("Adventure Backpacks: backpack check without garbage",
                "vapok.mods.adventurebackpacks",
                "Adventure Backpacks checks every object's name on every ownership check (hundreds " +
                "per frame), making garbage each time. This remembers the answer per object instead.",
                () => AdventureBackpacksProxyFix.Apply(harmony));

            // This is a second, separate entry for the same mod. Each Adventure Backpacks fix has
            // its own title and can be toggled on its own.
            Apply("Adventure Backpacks: item backpack check without garbage",
                "vapok.mods.adventurebackpacks",
                "Adventure Backpacks asks whether each equipped item is a backpack many times per " +
                "frame, making about 2 KB of garbage per frame with a full set of gear. This remembers " +
                "the answer per item type and skips the extra list.",
                () => AdventureBackpacksItemCheckFix.Apply(harmony));

            // The range limits the value to 0–2 seconds, and 0 means rebuild every frame. The
            // default of 0.25 applies only when the config file does not yet have this entry.
            var sectorText = Config.Bind("Creature Level & Loot Control", "Minimap level refresh seconds", 0.25f,
                new ConfigDescription("How often the minimap's area level text is rebuilt (the mod does it every frame). 0 = every frame.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The value is copied into the static field before Apply runs, so the patch uses the
            // configured interval from its first call. The field is set even when the fix is later
            // switched off or the mod is absent.
            CreatureLevelSectorTextFix.IntervalSeconds = sectorText.Value;
            // The handler updates the interval while the game runs without patching again. For
            // example, changing the setting to 1 makes later checks use 1 second.
            sectorText.SettingChanged += (_, _) => CreatureLevelSectorTextFix.IntervalSeconds = sectorText.Value;
            Apply("Creature Level & Loot Control: minimap level text a few times per second",
                "org.bepinex.plugins.creaturelevelcontrol",
                "The mod rebuilds the minimap's area level text every frame, making garbage each " +
                "time. This rebuilds it at most every 'Minimap level refresh seconds'.",
                () => CreatureLevelSectorTextFix.Apply(harmony));

            Apply("BetterMap: name trader pins only when the map updates them",
                "xtav1m.BetterMap",
                "BetterMap looks up every location on the map on every frame to name the trader pins, " +
                "although the game only adds or removes those pins every 5 seconds (~0.1 ms and " +
                "~0.8 KB of garbage per frame). Do it only on the frames where the game updated them.",
                () => BetterMapLocationPinsFix.Apply(harmony));

            // Unlike Apply, Report runs nothing here. Its last argument is an outcome already
            // decided by EarlyPlugin: null means applied, "off in config" means disabled, and any
            // other text is the reason it failed.
            Report("Base game: read the translation table once",
                "Startup creates many English translation objects, and each one re-reads all 13 of the " +
                "game's translation files (every language). Keep the words each file gives per language " +
                "after the first read and add those instead. Mods' own translation hooks still run.",
                EarlyPlugin.VanillaResult);

            Report("LocalizationManager mods: reuse loaded text",
                "Mods that bundle LocalizationManager (Warfare, Monstrum, Wizardry, HearthBelow, " +
                "AzuEPI, Comfort Tweaks and others) search the whole BepInEx folder and re-read their " +
                "translation files every time any translation object is set up (some once per game " +
                "translation file). Reuse each mod's already loaded text after the first time.",
                EarlyPlugin.LocalizerResult);

            Report("Mod asset bundles: keep a fast-loading copy",
                "Many mods ship LZMA-compressed asset bundles that Unity unpacks completely every time " +
                "they load (RtD Ocean, More World Locations, Bestiary, Valheim Armory, OdinShip: about " +
                "8 s at every startup; More World Locations' location files whenever those locations " +
                "load). For any mod, the first load converts a copy to LZ4 in the background " +
                "(in BepInEx\\cache\\ValPerfPatcher, a few hundred MB); later loads use that copy, " +
                "which is much faster. Same assets. Copies unused for 30 days are deleted.",
                EarlyPlugin.BundleResult);

            Report("Mod config saves: write each file once at startup",
                "BepInEx rewrites a mod's whole config file after every new setting it adds, so a mod " +
                "adding hundreds of settings while it starts writes its file hundreds of times (RtD " +
                "Ocean: about 8.5 s at every startup). Until the main menu has started, hold those " +
                "saves and write each file once. Same files; saves while playing are not held.",
                EarlyPlugin.ConfigResult);

            // A null target guid skips the installed-mod check, because this fix targets the base
            // game.
            Apply("Base game: distance check without garbage", null,
                "The game's 'is this near the player?' distance check builds a small throwaway array " +
                "on every call (about 50 bytes), and it runs thousands of times: about 600 KB every 2 " +
                "seconds in the object ownership pass alone, plus building pieces, rocks, spawners and " +
                "object loading. Same result, no array.",
                () => ChebyshevDistanceFix.Apply(harmony));

            // This setting accepts 0–10 seconds, with a default of 2. It uses the same
            // copy-then-listen pattern as the minimap setting above, so changes take effect in
            // StaticPhysicsThrottle.IntervalSeconds while playing.
            var interval = Config.Bind("Base game", "Static object ground check interval", 2f,
                new ConfigDescription(
                    "Valheim re-checks every rock, stump and similar object for ground underneath about every 0.3 s, " +
                    "forever. After a check that leaves an object where it is, wait this many seconds (with a little " +
                    "jitter) before checking it again. An object can take up to this long to start falling after the " +
                    "ground under it is dug away. 0 = game default.",
                    new AcceptableValueRange<float>(0f, 10f)));
            StaticPhysicsThrottle.IntervalSeconds = interval.Value;
            interval.SettingChanged += (_, _) => StaticPhysicsThrottle.IntervalSeconds = interval.Value;
            Apply("Base game: throttle static object ground checks", null,
                "Fewer ground checks for objects that are already resting on the ground; see " +
                "'Static object ground check interval' under Base game.",
                () => StaticPhysicsThrottle.Apply(harmony));
        }

        /// <summary>
        /// Start runs after Awake in Unity's lifecycle. These fixes use the stored _harmony field
        /// and are also given the plugin Logger.
        /// </summary>
        private void Start()
        {
            Apply("CreatureManager mods: reuse spawn entries", null,
                "Mods that bundle CreatureManager (Bestiary, Air Animals, Land Animals and others) " +
                "rebuild all their creature spawn entries from config every time an area loads " +
                "(reflection per creature, about 0.35 ms per area with Bestiary). Build them once and " +
                "reuse them until one of that mod's settings changes.",
                () => CreatureManagerSpawnFix.Apply(_harmony, Logger));

            Apply("Vegetation: no stacked copies in new areas", null,
                "Some vegetation asks for groups of plants but gives them no spread, so the extra " +
                "plants of a group land exactly on the first one: invisible copies that cost as " +
                "much as real ones and stay in the world (RtD Ocean's seaweed, ocean bushes, ocean " +
                "rocks and land plants: about half of them). In newly generated areas, place one per " +
                "group instead. Areas already generated are not changed.",
                () => StackedVegetationFix.Apply(_harmony, Logger));

            // Both Riverheim entries go through RiverheimLoadFix but call different entry points,
            // so either one can be disabled while the other stays on.
            Apply("Riverheim: start building the world early", "dev.gurebu.riverheim.stable",
                "Riverheim builds its whole world map (about 7 s) only after the game has paused and " +
                "loaded the scene. Start the same build in the background as soon as a world is started " +
                "from the menu, so it runs during that wait. Same world; joining someone else's server " +
                "is unchanged.",
                () => RiverheimLoadFix.ApplyHeadStart(_harmony, Logger));

            Apply("Riverheim: biome map on all CPU cores", "dev.gurebu.riverheim.stable",
                "Every world load the game looks up the biome and height of 4 million map points one by " +
                "one (about 5 s with Riverheim). Riverheim's lookups are safe to run side by side, so " +
                "split them across CPU cores. Same map. Only for Riverheim worlds, and only while no " +
                "other mod hooks those lookups.",
                () => RiverheimLoadFix.ApplyParallelBiomes(_harmony, Logger));

            Apply("Comfort Tweaks: save its settings once", "xyz.alcan.comfortcalc",
                "On the first world load Comfort Tweaks adds a setting for every comfort piece and " +
                "fire (about 260), and BepInEx rewrites its whole config file after each one (about " +
                "1.5 s). Hold those saves and write the file once at the end. Same file.",
                () => ComfortTweaksConfigFix.Apply(_harmony));

            // With defaultOn false, a new config entry starts off and the cleanup runs only after
            // a user sets it to true. An existing entry keeps whatever value the file holds.
            Apply("World: remove stacked mod plants", null,
                "Off by default: changes the world. Mod vegetation that asks for groups with no spread " +
                "(RtD Ocean's seaweed and others) left invisible copies exactly on top of plants in " +
                "areas generated before 'Vegetation: no stacked copies in new areas' (or generated on a " +
                "server without it), about a third of the seaweed near coasts. When on, the extra copy " +
                "on a spot is deleted from the world once your game owns that area, one plant stays. " +
                "Never the game's own plants, pickable plants or anything built.",
                () => StackedVegetationCleanup.Apply(_harmony, Logger), defaultOn: false);

            Apply("Map: other players on top", null,
                "The map draws icons in the order they were made, so other players' icons often end up " +
                "hidden under other pins. Keep them on top. While TargetPortal's portal map is open, its " +
                "portal icons stay above the players.",
                () => PlayerPinsOnTopFix.Apply(_harmony, Logger));
        }

        // A line in the config per early fix and its result (placed patches cannot be undone).
        private void Report(string name, string description, string result)
        {
            // The bound value is not read here. The result string alone decides what gets logged,
            // including the "off in config" case.
            Config.Bind("Fixes", name, true, description);
            if (result == null)
            {
                // This comparison must match the title passed to Report in Awake character for
                // character. If either string is edited alone, this branch stops running and only
                // the plain "applied" line is logged.
                if (name == "LocalizationManager mods: reuse loaded text")
                {
                    // Mods may load later on (a dependent plugin's Awake): pick up their copies too.
                    TranslationLoadFix.PatchNewCopies();
                    // The skipped count is appended only when it is greater than zero. For
                    // example, 5 patched and 0 skipped logs "applied (5 copies so far)."
                    Logger.LogInfo($"{name}: applied ({TranslationLoadFix.CopiesPatched} copies so far" +
                        (TranslationLoadFix.CopiesSkipped > 0 ? $", {TranslationLoadFix.CopiesSkipped} look different and were left alone" : "") +
                        ").");
                }
                else if (name == "Mod asset bundles: keep a fast-loading copy")
                {
                    // F0 rounds the megabytes to a whole number; for example, 312.6 is shown as
                    // "313". The conversion part is added only while Queued is above zero.
                    Logger.LogInfo($"{name}: applied ({BundleCacheFix.LoadedFromCopy} loaded from the fast copy so far" +
                        (BundleCacheFix.Queued > 0 ? $", {BundleCacheFix.Queued} being converted for the next launch ({BundleCacheFix.SourceMegabytes:F0} MB)" : "") +
                        ").");
                }
                else Logger.LogInfo($"{name}: applied.");
            }
            else if (result == "off in config")
                Logger.LogInfo($"{name}: off in config.");
            else
                Logger.LogWarning($"{name}: not applied - {result}");
        }

        // The plugin type of an installed mod, looked up in that mod's own assembly first.
        internal static Type ModType(string guid, string fullName)
        {
            // Instance is checked because a plugin can be listed without a live instance. In that
            // case the code falls back to searching by name.
            if (Chainloader.PluginInfos.TryGetValue(guid, out var info) && info.Instance != null)
            {
                // throwOnError: false returns null for an unknown name instead of throwing, which
                // lets the code fall through to the wider search.
                var type = info.Instance.GetType().Assembly.GetType(fullName, throwOnError: false);
                if (type != null) return type;
            }
            // This fallback searches all loaded assemblies. If several assemblies define the same
            // full name it can return a type from a different one, which is why the mod's own
            // assembly is tried first. It may also return null.
            return AccessTools.TypeByName(fullName);
        }

        // A line in the config per fix, where that fix resolves its target by name (mods may load in any order).
        private void Apply(string name, string targetGuid, string description, Func<string> apply, bool defaultOn = true)
        {
            // Each title becomes a key under "Fixes", with the description written as its config
            // comment. Titles must therefore stay unique and stable, or users lose their saved
            // choice. The default is used only when the key is missing from the file.
            var enabled = Config.Bind("Fixes", name, defaultOn, description);
            if (!enabled.Value)
            {
                Logger.LogInfo($"{name}: off in config.");
                return;
            }
            // The check uses the plugins the chainloader knows at the moment of the call. Fixes
            // with a null guid skip it and locate their targets themselves.
            if (targetGuid != null && !Chainloader.PluginInfos.ContainsKey(targetGuid))
            {
                Logger.LogInfo($"{name}: {targetGuid} not installed, nothing to do.");
                return;
            }
            try
            {
                // The delegate returns null on success. A string starting with AlreadyDone is
                // logged as informational, and any other string is logged as a warning with that
                // text as the reason.
                var error = apply();
                if (error == null)
                    Logger.LogInfo($"{name}: applied.");
                else if (error.StartsWith(AlreadyDone))
                    Logger.LogInfo($"{name}: {error}, nothing to do.");
                else
                    Logger.LogWarning($"{name}: not applied - {error}");
            }
            catch (Exception e)
            {
                // Catching here keeps one failing fix from aborting the rest of Awake or Start, so
                // the fixes registered after it still get their chance to apply.
                Logger.LogWarning($"{name}: not applied - {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Fix delegates return text starting with this prefix when their work is already covered.
        /// For example, "already done by X" is logged as "name: already done by X, nothing to do."
        /// rather than as a warning.
        /// </summary>
        internal const string AlreadyDone = "already done by ";
    }
}
