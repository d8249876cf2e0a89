/*
 * Entry point of a BepInEx plugin that installs a set of independent performance and behaviour
 * fixes for the game and for other mods. Awake creates one Harmony instance, and Start reuses it
 * through the _harmony field. For each fix, Apply binds an on/off entry under "Fixes", skips the
 * fix when it is turned off or its target plugin isn't loaded, runs the fix's own Apply delegate
 * and logs what came back. Report does the logging part only, for fixes whose outcome was worked
 * out earlier by EarlyPlugin. Tunable values are bound before their fix is applied and copied into
 * static fields; SettingChanged handlers keep those fields current. The static helpers let fix
 * classes find types, fields, versions and names of other loaded mods through the Chainloader.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using static BepInEx.BepInDependency;
using Object = UnityEngine.Object;

namespace ValPerfPatcher;

/// <summary>
/// Soft dependencies make BepInEx load each listed plugin before this one when it is installed,
/// without requiring it. That way, when Awake runs, the targets patched there already have their
/// Chainloader entries and their types loaded, and Apply's PluginInfos check gives the right
/// answer.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("Azumatt.HearthBelow", DependencyFlags.SoftDependency)]
[BepInDependency("Azumatt.AzuExtendedPlayerInventory", DependencyFlags.SoftDependency)]
[BepInDependency("com.jotunn.jotunn", DependencyFlags.SoftDependency)]
[BepInDependency("server_devcommands", DependencyFlags.SoftDependency)]
[BepInDependency("vapok.mods.adventurebackpacks", DependencyFlags.SoftDependency)]
[BepInDependency("org.bepinex.plugins.creaturelevelcontrol", DependencyFlags.SoftDependency)]
[BepInDependency("dev.gurebu.riverheim.stable", DependencyFlags.SoftDependency)]
[BepInDependency("dev.gurebu.worldhalla", DependencyFlags.SoftDependency)]
[BepInDependency("MidnightsFX.ValheimCommunityPatch", DependencyFlags.SoftDependency)]
[BepInDependency("xtav1m.BetterMap", DependencyFlags.SoftDependency)]
[BepInDependency("RustyMods.Seasonality", DependencyFlags.SoftDependency)]
[BepInDependency("TastyChickenLegs.AutomaticFuel", DependencyFlags.SoftDependency)]
[BepInDependency("com.maxsch.valheim.MultiUserChest", DependencyFlags.SoftDependency)]
[BepInDependency("goldenrevolver.quick_stack_store", DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves as both the BepInEx plugin id and the Harmony id, so every patch this plugin makes is
    /// grouped under this string.
    /// </summary>
    public const string Guid = "braterix.ValPerfPatcher";
    public const string Name = "ValPerfPatcher";
    public const string Version = "1.0.32";

    /// <summary>
    /// Set once in Awake and read by the Apply calls in Start. Unity calls Awake before Start, so
    /// the field is already filled when Start uses it.
    /// </summary>
    private Harmony? _harmony;

    /// <summary>
    /// A fix's Apply can return a string starting with this prefix to say another mod already does
    /// the job. Apply then logs the whole string at info level, e.g. "already done by X 1.5.7,
    /// nothing to do.", instead of a warning.
    /// </summary>
    internal const string AlreadyDone = "already done by ";
    /// <summary>
    /// A prefix for results where the fix isn't needed. Apply strips it before logging, so "not
    /// needed: setting off" is logged as "&lt;name&gt;: setting off, nothing to do."
    /// </summary>
    internal const string NotNeeded = "not needed: ";

    private void Awake()
    {
        // The local copy is non-nullable and is captured by every lambda below, so each fix gets
        // the same Harmony instance without going through the nullable field.
        Harmony harmony = _harmony = new Harmony(Guid);
        // Runs before any fix, so a missing preloader is reported even if every fix is turned off.
        CheckSoftReferenceName();

        // The first argument is also the config key under "Fixes". Renaming a fix creates a new
        // entry and drops the user's saved on/off choice for it. The lambda defers the patching
        // until Apply has checked the config and that the target plugin is installed.
        Apply("HearthBelow: skip idle zone sorting", "Azumatt.HearthBelow",
            "HearthBelow sorts all of its terrain zones every frame, even when none has work queued (~1 KB of "
            + "garbage per frame). Skip the sort and the empty zone loop on those frames; its distant-terrain and "
            + "visibility updates still run every frame.",
            () => HearthBelowFix.Apply(harmony));

        // Several fixes can name the same target GUID. Each is checked, bound and applied on its
        // own, so turning one off leaves the others working.
        Apply("AzuExtendedPlayerInventory: cache backpack check", "Azumatt.AzuExtendedPlayerInventory",
            "AzuEPI's Adventure Backpacks compatibility asks 'is this item a backpack?' several times per frame, "
            + "and each answer allocates (~2.5 KB of garbage per frame). Remember the answer per item type.",
            () => AzuEpiBackpackFix.Apply(harmony));
        Apply("AzuExtendedPlayerInventory: refresh the character preview only for your own gear", "Azumatt.AzuExtendedPlayerInventory",
            "AzuEPI re-renders its character preview (~1.1 ms) whenever any creature equips or unequips "
            + "something, e.g. every monster that spawns with a weapon. Refresh it only when your own character "
            + "does.",
            () => AzuEpiPreviewRefreshFix.Apply(harmony));
        Apply("AzuExtendedPlayerInventory: keep the vanity item lists from growing", "Azumatt.AzuExtendedPlayerInventory",
            "AzuEPI's vanity code remembers every item type it has looked at. MultiUserChest and AzuAutoStore "
            + "give each item they move its own copy of its type, so the list grew by tens of thousands "
            + "of entries while farming and never shrank. Empty the list when it passes 2,048 entries; anything "
            + "still needed is worked out again.",
            () => AzuEpiVanityCacheFix.Apply(harmony));

        // The description strings end up as the config file comments that users see. They are not
        // used by the fix itself.
        Apply("Jotunn: reuse gamepad button names", "com.jotunn.jotunn",
            "Jotunn builds the string \"Joy!\" + button name on every input check (~80 per frame, ~2.4 KB of "
            + "garbage per frame). Reuse one cached string per button.",
            () => JotunnInputFix.Apply(harmony));
        Apply("HearthBelow: reuse dig preview fit", "Azumatt.HearthBelow",
            "While a digging tool is held, HearthBelow's dig preview fits its rings to the ground every frame "
            + "(up to 240 raycasts). While the aim stays put, reuse the last fit for up to 0.2 s. The preview looks "
            + "and works the same; its settings are untouched.",
            () => HearthBelowDigPreviewFix.Apply(harmony));
        Apply("Server Devcommands: reuse permission section name", "server_devcommands",
            "Every permission check (several per frame) lowercases the same section name into a new string. "
            + "Lowercase it once and reuse it.",
            () => DevcommandsPermissionFix.Apply(harmony));

        Apply("Adventure Backpacks: backpack check without garbage", "vapok.mods.adventurebackpacks",
            "Adventure Backpacks checks every object's name on every ownership check (hundreds per frame), "
            + "making garbage each time. This remembers the answer per object instead.",
            () => AdventureBackpacksProxyFix.Apply(harmony));
        Apply("Adventure Backpacks: item backpack check without garbage", "vapok.mods.adventurebackpacks",
            "Adventure Backpacks asks whether each equipped item is a backpack many times per frame, making about "
            + "2 KB of garbage per frame with a full set of gear. This remembers the answer per item type and skips "
            + "the extra list (Adventure Backpacks 2.4.6 and later skip that list themselves).",
            () => AdventureBackpacksItemCheckFix.Apply(harmony));

        // The tunable value is bound whether or not the fix below is enabled, so the setting
        // always appears in the config file. AcceptableValueRange keeps the stored value between 0
        // and 2 seconds.
        ConfigEntry<float> sectorText = Config.Bind("Creature Level & Loot Control", "Minimap level refresh seconds",
            0.25f, new ConfigDescription(
                "How often the minimap's area level text is rebuilt (the mod does it every frame). 0 = every frame.",
                new AcceptableValueRange<float>(0f, 2f)));
        // The static field is set before CreatureLevelSectorTextFix.Apply runs, so the patched
        // code reads the configured interval from its very first call.
        CreatureLevelSectorTextFix.IntervalSeconds = sectorText.Value;
        // The handler copies every later change made while the game runs (for example from a
        // config manager) into the same static field, with no need to re-patch.
        sectorText.SettingChanged += (_, __) => CreatureLevelSectorTextFix.IntervalSeconds = sectorText.Value;
        Apply("Creature Level & Loot Control: minimap level text a few times per second", "org.bepinex.plugins.creaturelevelcontrol",
            "The mod rebuilds the minimap's area level text every frame, making garbage each time. This rebuilds "
            + "it at most every 'Minimap level refresh seconds'.",
            () => CreatureLevelSectorTextFix.Apply(harmony));
        // Same target GUID as the fix above. Apply checks each entry against
        // Chainloader.PluginInfos separately.
        Apply("Creature Level & Loot Control: copy the map only when its level circles are shown", "org.bepinex.plugins.creaturelevelcontrol",
            "On every world load the mod keeps three copies of the whole map (192 MB, for the session) and "
            + "redraws the map, even when its distance circles are off. Make the copies and the redraw only "
            + "when the circles are shown.",
            () => CreatureLevelMapCirclesFix.Apply(harmony));
        Apply("Creature Level & Loot Control: ask the server for the time less often", "org.bepinex.plugins.creaturelevelcontrol",
            "Every inventory teleport check (portals check every 0.5 s nearby, backpacks on every save and "
            + "load) makes the mod ask the server for its time over the network, up to 100 times a second. The "
            + "mod keeps that time moving forward itself, so ask at most every 10 seconds.",
            () => CreatureLevelServerTimeFix.Apply(harmony));

        // Fixes for the same mod are grouped together. Their order only affects the order of the
        // log lines and the order in which Harmony patches are installed.
        Apply("BetterMap: name trader pins only when the map updates them", "xtav1m.BetterMap",
            "BetterMap looks up every location on the map on every frame to name the trader pins, although the "
            + "game only adds or removes those pins every 5 seconds (~0.1 ms and ~0.8 KB of garbage per frame). "
            + "Do it only on the frames where the game updated them.",
            () => BetterMapLocationPinsFix.Apply(harmony));
        Apply("BetterMap: forget map boats when leaving a world", "xtav1m.BetterMap",
            "BetterMap keeps the boats and carts it shows on the map in a list that survives logging out. "
            + "The game renumbers its objects for every world session, so after logging out and back in without "
            + "restarting, BetterMap fails to find an old boat and logs an error on every frame. Empty that list "
            + "when a world starts; BetterMap adds the boats again on its next update.",
            () => BetterMapVehicleResetFix.Apply(harmony));

        // The description says this fix steps aside on newer versions of its target. Apply learns
        // that only from the AlreadyDone or NotNeeded prefix on the returned string.
        Apply("AutomaticFuel: count smelters without searching everything", "TastyChickenLegs.AutomaticFuel",
            "Every time a smelter, kiln or furnace is created (entering a base, loading an area, the hammer's "
            + "placement preview) AutomaticFuel searches every object Unity has loaded to count the smelters, "
            + "about 35 ms with a big mod list. Search once per world and keep that list up to date as "
            + "smelters are created and removed. Same count. AutomaticFuel 1.5.7 and later no longer searches; "
            + "with it, this one steps aside.",
            () => AutomaticFuelSmelterScanFix.Apply(harmony));
        Apply("AutomaticFuel: anyone can switch a torch", "TastyChickenLegs.AutomaticFuel",
            "AutomaticFuel's torch switch key only works for the player the game counts as the fire's owner; "
            + "everyone else gets 'Cannot toggle (not owner)'. Take ownership of the fire first, as the mod "
            + "already does for smelters.",
            () => AutomaticFuelTorchSwitchFix.Apply(harmony));

        // Each Apply call is independent. An exception thrown by one fix's Apply is caught inside
        // Apply, so the remaining fixes in Awake are still tried.
        Apply("Seasonality: helpers added once after a relog", "RustyMods.Seasonality",
            "On every world load Seasonality adds another fall-colour helper to each tree prefab and another "
            + "frozen-water helper to the area template, so after each logout and login every tree and water area "
            + "carries one more (each tree repeats the same colour work, each water area gets another collider and "
            + "material copy; about 12,700 more objects per relog). Add them only when the prefab has none yet, "
            + "as on the first world load.",
            () => SeasonalityRandomColorsFix.Apply(harmony));
        Apply("Creature Level & Loot Control: item data added once after a relog", "org.bepinex.plugins.creaturelevelcontrol",
            "On every world load the mod adds another copy of its original-item-values record to every item "
            + "(about 12,500 more objects per relog); it only ever reads the first one. Add it only when the "
            + "item has none yet, as on the first world load.",
            () => CreatureLevelItemDataFix.Apply(harmony));

        Apply("MultiUserChest: forget old inventories when a world starts", "com.maxsch.valheim.MultiUserChest",
            "MultiUserChest keeps a slot-block record for every inventory it has seen and never removes one, so "
            + "every chest it has touched stays in memory with all its items, even after the chest unloads or you "
            + "change worlds. Empty that list when a world starts, and while playing drop the records with nothing "
            + "blocked once there are more than 64; the mod makes a fresh record whenever it needs one.",
            () => MultiUserChestBlockResetFix.Apply(harmony));
        Apply("Quick Stack: forget unloaded containers", "goldenrevolver.quick_stack_store",
            "Quick Stack keeps every container it has seen in a list and only removes one when it is broken, so "
            + "containers in areas you left (and in earlier world sessions) stay in the list for good and every "
            + "quick stack or restock walks past them. Remove the unloaded ones just before each search. Same "
            + "containers found.",
            () => QuickStackContainerListFix.Apply(harmony));

        // Report is for fixes that EarlyPlugin worked out before this plugin loaded. The string
        // passed in is the outcome: null means applied, "off in config" means turned off, and
        // anything else is logged as the reason it was not applied. Report binds the same "Fixes"
        // toggle so it shows in the config file, but takes on/off only from that string.
        Report("Base game: read the translation table once",
            "Startup creates many English translation objects, and each one re-reads all 13 of the game's "
            + "translation files (every language). Keep the words each file gives per language after the first "
            + "read and add those instead. Mods' own translation hooks still run.", EarlyPlugin.VanillaResult);
        // This name must match the literal in Report exactly, or the extra copy counts are not
        // logged.
        Report("LocalizationManager mods: reuse loaded text",
            "Mods that bundle LocalizationManager (Warfare, Monstrum, Wizardry, HearthBelow, AzuEPI, Comfort "
            + "Tweaks and others) search the whole BepInEx folder and re-read their translation files every time "
            + "any translation object is set up (some once per game translation file). Reuse each mod's "
            + "already loaded text after the first time.", EarlyPlugin.LocalizerResult);
        // This name must also match its literal in Report; the converted-copy counts are logged
        // only for this entry.
        Report("Mod asset bundles: keep a fast-loading copy",
            "Many mods ship LZMA-compressed asset bundles that Unity unpacks completely every time they load "
            + "(RtD Ocean, More World Locations, Bestiary, Valheim Armory, OdinShip: about 8 s at every startup; "
            + "More World Locations' location files whenever those locations load). For any mod, the first "
            + "load converts a copy to LZ4 in the background (in BepInEx\\cache\\ValPerfPatcher, a few hundred MB); "
            + "later loads use that copy, which is much faster. Same assets. Copies unused for 30 days are deleted.",
            EarlyPlugin.BundleResult);
        Report("Mod config saves: write each file once at startup",
            "BepInEx rewrites a mod's whole config file after every new setting it adds, so a mod adding hundreds "
            + "of settings while it starts writes its file hundreds of times (RtD Ocean: about 8.5 s at every "
            + "startup); some do it on a world load (Comfort Tweaks: about 260 saves, 1.5 s). Until the main menu "
            + "has started, and while a world loads until your character appears or your game connects to a "
            + "server, hold those saves and write each file once. Same files; saves while playing are not held.",
            EarlyPlugin.ConfigResult);

        // A null target GUID marks a fix for the base game. Apply skips the installed-plugin
        // check, so only the config toggle decides whether it runs.
        Apply("Base game: distance check without garbage", null,
            "The game's 'is this near the player?' distance check builds a small throwaway array on every call "
            + "(about 50 bytes), and it runs thousands of times: about 600 KB every 2 seconds in the "
            + "object ownership pass alone, plus building pieces, rocks, spawners and object loading. Same "
            + "result, no array.",
            () => ChebyshevDistanceFix.Apply(harmony));

        // This setting is bound here but used by the "throttle static object ground checks" fix
        // further down. Only the static field has to be set before that fix's Apply runs. The
        // range check keeps the value between 0 and 10 seconds, and 0 is described as the game
        // default.
        ConfigEntry<float> interval = Config.Bind("Base game", "Static object ground check interval",
            2f, new ConfigDescription(
                "Valheim re-checks every rock, stump and similar object for ground underneath about every 0.3 s, "
                + "forever. After a check that leaves an object where it is, wait this many seconds (with a little "
                + "jitter) before checking it again. An object can take up to this long to start falling after the "
                + "ground under it is dug away. 0 = game default.",
                new AcceptableValueRange<float>(0f, 10f)));
        // Copied before StaticPhysicsThrottle.Apply further down, so the throttle never starts
        // with an unset interval.
        StaticPhysicsThrottle.IntervalSeconds = interval.Value;
        interval.SettingChanged += (_, __) => StaticPhysicsThrottle.IntervalSeconds = interval.Value;

        // This fix and several below also get the plugin's Logger, so they can write their own log
        // lines beyond the one Apply writes.
        Apply("Base game: free unused path-finding tiles sooner near the link limit", null,
            "Path-finding joins its area tiles with links, and Unity allows only 65,535. Travelling fast past "
            + "coasts full of creatures (sailing, portals) can keep enough tiles loaded to reach that, after "
            + "which every new link fails and the game logs an error each time. Once more than 45,000 links are "
            + "in use, and until they are back under 40,000, tiles nobody has used for 10 s are dropped instead "
            + "of after the game's 60 s. Tiles in use are never dropped; otherwise nothing changes. "
            + "ValheimCommunityPatch 0.37 and later has the same fix ('Fix Pathfinding Link Limit'); while that "
            + "is on, this one steps aside.",
            () => PathfindingLinkLimitFix.Apply(harmony, Logger));

        // Relies on StaticPhysicsThrottle.IntervalSeconds having been set above. The field and its
        // SettingChanged handler are set up even when this toggle is off.
        Apply("Base game: throttle static object ground checks", null,
            "Fewer ground checks for objects that are already resting on the ground; "
            + "see 'Static object ground check interval' under Base game.",
            () => StaticPhysicsThrottle.Apply(harmony));

        Apply("Base game: no log flood when standing still on ice", null,
            "A character standing still on slippery ground is turned towards where it has been sliding. Right "
            + "after moving straight up or down (a teleport into a new area, a fall) that slide can be exactly "
            + "zero, and then the game writes 'Look rotation viewing vector is zero' to the log every physics "
            + "step (about 50 a second) until it moves, and slowly turns it towards north. Common with "
            + "Seasonality's frozen water, where everyone slips: the player standing still on the ice is enough. "
            + "With no slide the character just keeps facing the way it does; anything else is unchanged.",
            () => SlideStandStillFix.Apply(harmony, Logger));

        // The fix receives the shared Harmony instance and the Logger. Which save paths it touches
        // is decided inside MapSaveFix.
        Apply("Base game: character save without the map freeze", null,
            "Every character save packs the whole explored map one pixel at a time and compresses it, freezing "
            + "the game for about a tenth of a second. A server makes every player save on its 30-minute "
            + "world save, and each game also saves on its own 30-minute timer. For those two saves the map "
            + "is copied in about a millisecond and packed on another CPU thread into exactly the same data, "
            + "and the save finishes a moment later; if the map hasn't changed since the last save, the last data "
            + "is used again. Logging out, quitting, sleeping and the save command save the game's way, as "
            + "before. Only the character file is involved, never the world.",
            () => MapSaveFix.Apply(harmony, Logger));

        Apply("Base game: world save without the full copy", null,
            "Before every world save (every 30 minutes on a server, and on a host's game) the game copies the "
            + "data of every object in the world, though it only writes the areas that changed since the last "
            + "save (often none). With a million objects that froze a server for a quarter to two thirds of a "
            + "second each time, for every player. Copy only the objects that are about to be written: the same "
            + "data goes into the same files. Mostly matters on a server or when hosting.",
            () => WorldSaveCopyFix.Apply(harmony, Logger));

        Apply("World: keep data of missing mods", null,
            "When a mod that adds locations or objects is missing or fails to load (removed, or broken by a game "
            + "update), the game deletes its data from the world for good: location records not visited yet are "
            + "dropped on the next save, and its objects are deleted as soon as a player comes near. Keep both, "
            + "untouched, until the mod is back. Matters on a server or when hosting. Turn off for one session "
            + "only if you removed a mod for good and want the game to clean up what it left.",
            () => MissingModDataKeepFix.Apply(harmony, Logger));

        // The user enters centimetres, from 0 to 50.
        ConfigEntry<float> floatStep = Config.Bind("Base game", "Floating object sync step cm", 5f,
            new ConfigDescription(
                "How far a floating crate, log or dropped item you own must move from where it was last sent "
                + "before it is sent again. 0 = every change, as the game does.",
                new AcceptableValueRange<float>(0f, 50f)));
        // Converts centimetres to metres before storing: the default 5 cm becomes 0.05, and the
        // maximum 50 cm becomes 0.5.
        FloatingSyncDeadbandFix.PositionStep = floatStep.Value / 100f;
        // Applies the same division by 100 on every live change, so PositionStep is always in
        // metres.
        floatStep.SettingChanged += (_, __) => FloatingSyncDeadbandFix.PositionStep = floatStep.Value / 100f;

        Apply("Base game: floating objects sent less often", null,
            "Crates, logs and dropped items floating in water move a little on every frame, and the game sends "
            + "each one to the server again every time (20-26 times a second each; a dozen floating crates near "
            + "a base were about 60 KB/s of upload for one player). Send one again only once it has moved "
            + "'Floating object sync step cm' (under Base game), turned 2 degrees or changed speed by 0.1 m/s "
            + "from what was last sent. Creatures, ships, carts and fish are not affected.",
            () => FloatingSyncDeadbandFix.Apply(harmony, Logger));

        Apply("Base game: creature walk and turn speeds sent less often", null,
            "Every creature you are near sends its walking, sideways and turning speed for its animation whenever "
            + "it wobbles even slightly, so a creature is sent to the server again about 10 times a second even "
            + "while it stands around (Skeletons and Draugr: three quarters of what they send). Send those "
            + "speeds again only once they have changed by 0.1 from what was last sent; a speed that close to "
            + "zero is sent as zero. Players are not affected; on your own screen nothing changes.",
            () => AnimSyncDeadbandFix.Apply(harmony, Logger));

        Apply("Base game: hide fish stuck in the air", null,
            "With other players around, fish can hang in the air above the water: a fish nobody was near stays "
            + "where it was (often mid-jump), and when players come back it is handed to one of them, whose game "
            + "may take a while to load it, while everyone else's game already shows it. Common when sailing "
            + "together. On your game, a fish another player's game owns that has not moved for 3 seconds and is "
            + "clearly above the water, not lying on anything, is not drawn until it moves again. "
            + "Your own fish, moving or jumping fish, and fish lying on the shore or a deck always show. Only "
            + "what you see changes.",
            () => StuckFishHideFix.Apply(harmony));
        Apply("Base game: hide sea creatures stuck above the water", null,
            "The same as for fish, for sea creatures (serpents, sharks, dolphins, whales, squid... from the game "
            + "or any mod): one nobody was near stays where it was, often on a wave or mid-jump, and when players "
            + "come back the game handed it to may take a while to load it, while everyone else's game already "
            + "shows it floating above the water. Common in the distance with a large simulation distance. On "
            + "your game, a sea creature another player's game owns that has not moved for 3 seconds and is "
            + "clearly higher than it swims is not drawn until it moves again. Your own creatures, moving "
            + "ones and ones at their swimming depth always show. Only what you see changes.",
            () => StuckSeaCreatureHideFix.Apply(harmony));

        Apply("Base game: no breeding error for creatures that cannot be tamed", null,
            "Every few seconds the game checks each creature that can breed, starting with whether it is "
            + "tamed. Some mod creatures (Bestiary's fox) can breed but cannot be tamed, so that check "
            + "fails with an error, every 30 s for every such creature near you. Only tamed creatures "
            + "breed, so these are skipped instead. Same result, no errors.",
            () => UntameableProcreationFix.Apply(harmony));

        // Four snow settings share one fix. They are all bound and copied into SnowCapFix before
        // SnowCapFix.Apply runs below.
        ConfigEntry<float> snowCap = Config.Bind("Snow", "Snow cap percent", 10f,
            new ConfigDescription(
                "How tall snow on capped pieces may get, as a share of the game's full snow height. 100 = no cap, "
                + "0 = no snow on capped pieces. Only what you see changes; the snow saved on each piece is "
                + "untouched.",
                new AcceptableValueRange<float>(0f, 100f)));
        ConfigEntry<bool> snowDeepNorth = Config.Bind("Snow", "Cap Deep North too", false,
            "Off: Deep North snow stays as the game draws it and only other biomes are capped (where "
            + "Seasonality adds winter snow). On: cap it everywhere.");
        // An enum setting: BepInEx stores it by its member name, so the config file shows Objects,
        // ListedPieces or AllPieces.
        ConfigEntry<SnowCapScope> snowScope = Config.Bind("Snow", "Cap applies to", SnowCapScope.Objects,
            "Objects: crafting stations (smelters, kilns, beehives, workbenches), furniture, chests, and resource "
            + "stacks and piles, plus the 'Capped pieces'; walls, floors, roofs, beams, fences and other building "
            + "parts keep the game's snow. ListedPieces: only the 'Capped pieces'. AllPieces: every piece.");
        // The raw comma-separated text is passed to SnowCapFix.SetPieces, both at startup and on
        // every change.
        ConfigEntry<string> snowPieces = Config.Bind("Snow", "Capped pieces", "",
            "Extra pieces to cap (prefab names, comma separated), e.g. a building part whose snow grows too "
            + "tall. With 'Cap applies to' ListedPieces, only these.");
        // The initial values are set without calling Refresh, because the patch isn't installed
        // yet at this point.
        SnowCapFix.CapPercent = snowCap.Value;
        SnowCapFix.IncludeDeepNorth = snowDeepNorth.Value;
        SnowCapFix.Scope = snowScope.Value;
        SnowCapFix.SetPieces(snowPieces.Value);
        // Each snow handler first stores the new value and then calls Refresh, so changing any one
        // setting re-applies the cap using all four current values.
        snowScope.SettingChanged += (_, __) => { SnowCapFix.Scope = snowScope.Value; SnowCapFix.Refresh(); };
        snowPieces.SettingChanged += (_, __) => { SnowCapFix.SetPieces(snowPieces.Value); SnowCapFix.Refresh(); };
        snowCap.SettingChanged += (_, __) => { SnowCapFix.CapPercent = snowCap.Value; SnowCapFix.Refresh(); };
        snowDeepNorth.SettingChanged += (_, __) =>
        {
            SnowCapFix.IncludeDeepNorth = snowDeepNorth.Value;
            SnowCapFix.Refresh();
        };
        Apply("Base game: snow cap on objects", null,
            "The game's snow on pieces can grow about 1.3 m tall. On roofs and walls that looks right, but "
            + "on small objects (beehives, smelters, kilns) it becomes a tall pillar, and Seasonality's 'Add "
            + "Snow' brings every unroofed piece to full in winter. Draw snow on objects at most 'Snow cap "
            + "percent' tall (settings under Snow); building parts keep the game's snow, and the Deep North "
            + "is left as the game draws it unless 'Cap Deep North too' is on. Only what you see changes.",
            () => SnowCapFix.Apply(harmony));

        // The target GUID is the world-generation framework, not the generator, so this fix runs
        // only when that framework is installed. ApplyHeadStart also gets the Logger.
        Apply("Riverheim: start building the world early", "dev.gurebu.worldhalla",
            "Riverheim (through Worldhalla, which also runs other world generators) builds its whole world map "
            + "(about 5.5 s) only after the game has paused and loaded the scene. Start the same build in the "
            + "background as soon as a world is started from the menu or a dedicated server starts, so it runs "
            + "during that wait. When joining a server, start the world that server had last time as soon as "
            + "Join is pressed; it is only used if the server sends the same world, generator and settings. Same world.",
            () => RiverheimLoadFix.ApplyHeadStart(harmony, Logger));
    }

    /// <summary>
    /// Runs after Awake. The fixes here use the _harmony field, which Awake filled, and are handled
    /// by the same Apply logic as those in Awake.
    /// </summary>
    private void Start()
    {
        // Passes the nullable field straight to the fix. It is never null here, because Awake
        // always assigns it before Start.
        Apply("CreatureManager mods: reuse spawn entries", null,
            "Mods that bundle CreatureManager (Bestiary, Air Animals, Land Animals and others) rebuild all "
            + "their creature spawn entries from config every time an area loads (reflection per creature, "
            + "about 0.35 ms per area with Bestiary). Build them once and reuse them until one of "
            + "that mod's settings changes.",
            () => CreatureManagerSpawnFix.Apply(_harmony, Logger));

        Apply("Inventory borders: mod slot lookups without garbage", null,
            "Mods that draw on inventory slots (AzuAutoStore's favourite borders, Recycle_N_Reclaim's "
            + "trash borders and others) look their picture up again on every slot each frame while the "
            + "inventory is open, with a search that makes garbage (about 35 KB and 13 KB per frame for "
            + "those two), which leads to garbage collection freezes. Remember which child was found under "
            + "each slot instead; the search still runs when a slot is new or rebuilt. Same results.",
            () => InventoryBorderFindFix.Apply(_harmony, Logger));
        Apply("Inventory: shared favourites", null,
            "Quick Stack - Store - Sort - Trash - Restock, AzuAutoStore, AzuExtendedPlayerInventory and other "
            + "mods with the same favouriting code each read the favourites only at login and then keep their "
            + "own copy, so starring or unstarring an item through one is not seen by the others until the next "
            + "login: borders seem stuck, and AzuAutoStore stores a newly "
            + "starred item. Make all of them use the same favourites, combining what each had. Trash marks "
            + "stay separate. Not a performance fix.",
            () => SharedFavoritesFix.Apply(_harmony, Logger));

        // Only the toggle and the fix's Apply decide what happens here. Areas generated earlier
        // are handled by the separate cleanup entry below.
        Apply("Vegetation: no stacked copies in new areas", null,
            "Some vegetation asks for groups of plants but gives them no spread, so the extra plants of a group "
            + "land exactly on the first one: invisible copies that cost as much as real ones and stay in the "
            + "world (RtD Ocean's seaweed, ocean bushes, ocean rocks and land plants: about half of them). In "
            + "newly generated areas, place one per group instead. Areas already generated are not changed.",
            () => StackedVegetationFix.Apply(_harmony, Logger));

        Apply("Base game: biome map on all CPU cores", null,
            "Every world load the game looks up the biome and height of 4 million map points one by one (about "
            + "2.8 s on a normal world, about 5 s with Riverheim). These lookups are safe to run side by side (the game already does so for "
            + "terrain), so split them across CPU cores. Same map. Only while no other mod hooks those lookups "
            + "(Worldhalla, which Riverheim runs on, is fine).",
            () => BiomeMapParallelFix.Apply(_harmony, Logger));

        // The only fix whose toggle defaults to off. The default takes effect only when the entry
        // is new; a value already saved in the config file is kept.
        Apply("World: remove stacked mod plants", null,
            "Off by default: changes the world. Mod vegetation that asks for groups with no spread (RtD Ocean's "
            + "seaweed and others) left invisible copies exactly on top of plants in areas generated before 'Vegetation: no "
            + "stacked copies in new areas' (or generated on a server without it), about a third of the seaweed "
            + "near coasts. When on, the extra copy on a spot is deleted from the world once your game owns "
            + "that area, one plant stays. Never the game's own plants, pickable plants or anything built.",
            () => StackedVegetationCleanup.Apply(_harmony, Logger), defaultOn: false);

        // The target is the community patch GUID, so this fix is skipped unless that plugin is
        // installed, even though it also concerns a second mod.
        Apply("Seasonality with ValheimCommunityPatch: water keeps moving after a season change",
            "MidnightsFX.ValheimCommunityPatch",
            "ValheimCommunityPatch remembers each water area's surface look and only animates that. When "
            + "Seasonality freezes or thaws the water it swaps that look, and the water you see stops moving "
            + "while the waves go on: boats and fish seem to float above or sink into it until you relog. "
            + "Let ValheimCommunityPatch pick up the new look right after Seasonality swaps it. "
            + "ValheimCommunityPatch 0.37 and later does this itself (better: it also redoes the water's "
            + "depth and wind setup); with it, this one steps aside.",
            () => SeasonalWaterCacheFix.Apply(_harmony));

        // The list is bound before the ice fix is applied, so the fix starts with the configured
        // creatures. The default names the prefabs left alone when the user has set nothing.
        ConfigEntry<string> leftAlone = Config.Bind("Seasonality", "Creatures left alone by the ice fix",
            "Neck, Seal, Seal_Pup, Neck_RtD, NeckSummon_RtD",
            "Creatures (prefab names, comma separated) that 'Seasonality: fish and sea creatures stay under "
            + "the ice' never moves under the ice: amphibious ones that also live on shore, which may walk on "
            + "the ice.");
        // Gives the raw comma-separated string to the fix at startup; the handler below does the
        // same on every change.
        SeasonalityFishUnderIceFix.SetLeftAlone(leftAlone.Value);
        leftAlone.SettingChanged += (_, __) => SeasonalityFishUnderIceFix.SetLeftAlone(leftAlone.Value);

        // Uses the creature list set just above.
        Apply("Seasonality: fish and sea creatures stay under the ice", "RustyMods.Seasonality",
            "In winter Seasonality freezes the water into a solid floor, but fish keep jumping and swimming "
            + "just under the surface, and sea creatures (serpents, sharks, dolphins, whales, from the game "
            + "or any mod) swim with their backs out of the water, so they end up on top of the ice. While "
            + "the water is frozen, fish don't jump and swim at least a metre under the ice, sea creatures "
            + "swim just deep enough to stay fully under it (fins included, with no ripples showing on the "
            + "ice), and any found on the ice (except fish a player put down there) are put back under (where "
            + "the water is deep enough). Tamed or ridden creatures are left alone, and so are Necks, seals "
            + "and other shore creatures (the list 'Creatures left alone by the ice fix' under Seasonality). "
            + "When the water thaws, everything swims as normal.",
            () => SeasonalityFishUnderIceFix.Apply(_harmony));
        Apply("Seasonality: icebergs do not fly around when they appear", "RustyMods.Seasonality",
            "In winter Seasonality places icebergs and shore ice at the water line, which with 'Water Freezes' "
            + "on is also its solid ice floor, so pieces with physics start inside that floor and get flung "
            + "around as they appear. Let Seasonality's ice pieces pass through its ice floor, and push them "
            + "gently out of anything else they appear inside. They still float, drift and can be rammed. They "
            + "only exist in winter, so nothing else changes.",
            () => SeasonalityIceStillFix.Apply(_harmony));
        Apply("Seasonality: only players slide on the ice", "RustyMods.Seasonality",
            "Seasonality makes every character on its frozen water slip, creatures included. Slipping "
            + "creatures keep speeding up, can barely steer, and hits can send them far across the ice; one "
            + "standing still also makes the game write a warning to the log every physics step. Keep the "
            + "sliding for players (skating) and let creatures and enemies walk on the ice normally.",
            () => SeasonalityIceGripFix.Apply(_harmony));
        Apply("Seasonality: season change finishes", "RustyMods.Seasonality",
            "Seasonality never takes broken shore-ice pieces off its list when they are mined or their area "
            + "unloads, so the next season change fails on a piece that is gone and stops halfway: the "
            + "world already looks like the new season, but the season name on the screen keeps the old one, and winter ice "
            + "can keep being added to new areas. Remove the gone pieces from that list just before the "
            + "season change goes through it. Seasonality 3.8.5 and later no longer fail on them, but the "
            + "list still keeps growing; this keeps it short.",
            () => SeasonalitySeasonChangeFix.Apply(_harmony));
        Apply("Seasonality: winter snow on every unroofed piece", "RustyMods.Seasonality",
            "Seasonality clears the winter snow from any piece the game thinks has a roof. The game's roof check "
            + "looks straight up from the piece, but also counts the floor the piece stands on when the "
            + "piece sits slightly sunk into it, so identical pieces side by side (kilns on a stone floor) "
            + "get snow or none by chance. For winter snow, only count what is really above the piece, "
            + "checked every few seconds instead of every second. The game's own roof check (rain wear, Deep "
            + "North snow) is unchanged.",
            () => SeasonalitySnowRoofFix.Apply(_harmony));

        // The target GUID isn't among the soft dependencies. Apply still skips this fix quietly
        // when that plugin isn't found in Chainloader.PluginInfos.
        Apply("Farming: no error for the planting preview", "org.bepinex.plugins.farming",
            "Every seed you plant makes the game rebuild the see-through planting preview, and Farming's plant "
            + "hook then tries to save your farming skill on that preview, which can't hold it: one error with a "
            + "full stack trace in the log per seed (473 in one 2.5 h session), a small stutter each time. Skip "
            + "Farming's hook for the preview only; real plants get your skill as before.",
            () => FarmingGhostPlantFix.Apply(_harmony));
        Apply("Longship Upgrades: ship check without garbage", "shudnal.LongshipUpgrades",
            "Longship Upgrades checks every ship on every physics step (50 times a second) to see whether it is "
            + "a longship with its mast removed, and works that out from the ship's name, making garbage each "
            + "time (about 5 KB a second per ship nearby). Use the ship's saved type number instead. Same result.",
            () => LongshipUpgradesShipCheckFix.Apply(_harmony));

        // The last fix. Any exception from it is turned into a warning by Apply, like every other
        // fix.
        Apply("Map: other players on top", null,
            "The map draws icons in the order they were made, so other players' icons often end up hidden under "
            + "other pins. Keep them on top. While TargetPortal's portal map is open, its portal icons stay above the players.",
            () => PlayerPinsOnTopFix.Apply(_harmony, Logger));
    }

    /// <summary>
    /// Logs the outcome of a fix that ran before this plugin. Two fixes get extra counters in their
    /// "applied" line; the rest get a plain line.
    /// </summary>
    private void Report(string name, string description, string? result)
    {
        // Binds the toggle so the entry and its description exist in the config file. Its value
        // isn't read here.
        Config.Bind("Fixes", name, true, description);
        // A null result means the early fix was applied.
        if (result == null)
        {
            // Matched by the exact name used at the call site; a change to either string makes
            // this branch stop matching.
            if (name == "LocalizationManager mods: reuse loaded text")
            {
                // Patches the copies that appeared since the early pass before the counters are
                // read, so the logged count covers them. For example, 9 patched and 2 skipped
                // gives "applied (9 copies so far, 2 look different and were left alone)."
                TranslationLoadFix.PatchNewCopies();
                Logger.LogInfo($"{name}: applied ({TranslationLoadFix.CopiesPatched} copies so far"
                    + (TranslationLoadFix.CopiesSkipped > 0
                        ? $", {TranslationLoadFix.CopiesSkipped} look different and were left alone"
                        : "")
                    + ").");
            }
            else if (name == "Mod asset bundles: keep a fast-loading copy")
            {
                // Logs how many bundles were loaded from the converted copy. When Queued is above
                // 0 it adds the pending count and the source size rounded to whole megabytes (F0),
                // e.g. ", 3 being converted for the next launch (412 MB)".
                Logger.LogInfo($"{name}: applied ({BundleCacheFix.LoadedFromCopy} loaded from the fast copy so far"
                    + (BundleCacheFix.Queued > 0
                        ? $", {BundleCacheFix.Queued} being converted for the next launch "
                            + $"({BundleCacheFix.SourceMegabytes:F0} MB)"
                        : "")
                    + ").");
            }
            else Logger.LogInfo($"{name}: applied.");
        }
        else if (result == "off in config") Logger.LogInfo($"{name}: off in config.");
        else Logger.LogWarning($"{name}: not applied - {result}");
    }

    // Type of a mod, looked up first in the plugin assembly of the mod with that GUID; with fallback,
    // otherwise the first loaded type with that full name.
    internal static Type? ModType(string guid, string fullName, bool fallback = true)
    {
        // Looks in the assembly of the plugin with this GUID first, so a type with the same full
        // name in another assembly is not chosen. A plugin with no instance is passed over.
        if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) && info.Instance != null)
        {
            // The false argument makes GetType return null instead of throwing when the type is
            // missing.
            Type? type = info.Instance.GetType().Assembly.GetType(fullName, false);
            if (type != null) return type;
        }
        // AccessTools.TypeByName searches all loaded assemblies. With fallback false, a missing
        // type gives null.
        return fallback ? AccessTools.TypeByName(fullName) : null;
    }

    /// <summary>
    /// A null type gives null without an exception. DeclaredOnly means fields inherited from a base
    /// class are not found; only fields declared on this exact type, static or instance, public or
    /// not.
    /// </summary>
    internal static FieldInfo? FieldOrNull(Type? type, string name) =>
        type?.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance
            | BindingFlags.Static | BindingFlags.DeclaredOnly);

    // Version of an installed mod, "?" if it isn't installed.
    internal static string VersionOf(string guid) =>
        Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo? info) ? info.Metadata.Version.ToString() : "?";

    // Name of the installed mod whose plugin assembly is this one, else the assembly's name.
    internal static string ModName(Assembly? asm)
    {
        // Compares each loaded plugin instance's assembly with asm and returns the first match, so
        // if several plugins share one assembly, the first one listed gives the name.
        foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            if (info.Instance != null && info.Instance.GetType().Assembly == asm) return info.Metadata.Name;
        // Used when no plugin matches, including when asm is null. A null asm gives "?".
        return asm?.GetName().Name ?? "?";
    }

    // Logs an error when SoftReference has no Name property, i.e. the patcher DLL is not installed.
    private void CheckSoftReferenceName()
    {
        try
        {
            // Looks up both spellings on the closed generic SoftReference<GameObject>; GetProperty
            // is case-sensitive by default.
            Type soft = typeof(SoftReferenceableAssets.SoftReference<GameObject>);
            // Returns quietly when Name exists, or when neither spelling exists. The error is
            // logged only when "name" exists but "Name" does not.
            if (soft.GetProperty("Name") != null || soft.GetProperty("name") == null) return;
            Logger.LogError("ValPerfPatcher.Preloader.dll is missing from BepInEx\\patchers (only the plugin "
                + "is installed). Mods built before Valheim 1.0.30 that use SoftReference.Name will fail: "
                + "Jotunn then registers no More World Locations locations or dungeon rooms. Install the whole "
                + "ValPerfPatcher package (plugins and patchers folders), especially on a server.");
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Does the gating and logging shared by every fix. The config entry is checked first, then the
    /// target plugin, and only then is the delegate called. Each step that stops writes exactly one
    /// log line, so every fix leaves one line in the log.
    /// </summary>
    private void Apply(string name, string? targetGuid, string description, Func<string> apply, bool defaultOn = true)
    {
        ConfigEntry<bool> enabled;
        try
        {
            // Binding can throw, for example when the entry already exists with a different type.
            // That case is logged as a warning and the fix is skipped.
            enabled = Config.Bind("Fixes", name, defaultOn, description);
        }
        catch (Exception e)
        {
            Logger.LogWarning($"{name}: not applied - its config entry could not be made ({e.Message})");
            return;
        }
        // A turned-off fix is never run, so its patches are not installed during this session.
        if (!enabled.Value)
        {
            Logger.LogInfo($"{name}: off in config.");
            return;
        }
        // With a non-null GUID, the fix runs only when that plugin is listed in
        // Chainloader.PluginInfos. A null GUID skips this check.
        if (targetGuid != null && !Chainloader.PluginInfos.ContainsKey(targetGuid))
        {
            Logger.LogInfo($"{name}: {targetGuid} not installed, nothing to do.");
            return;
        }
        try
        {
            // The delegate returns null on success or a reason string otherwise. A reason is read
            // as a skip when it starts with AlreadyDone or NotNeeded, and as a failure in any
            // other case.
            string? result = apply();
            if (result == null) Logger.LogInfo($"{name}: applied.");
            else if (result.StartsWith(AlreadyDone)) Logger.LogInfo($"{name}: {result}, nothing to do.");
            else if (result.StartsWith(NotNeeded)) Logger.LogInfo($"{name}: {result.Substring(NotNeeded.Length)}, nothing to do.");
            else Logger.LogWarning($"{name}: not applied - {result}");
        }
        catch (Exception e)
        {
            // Exceptions thrown while patching become warnings that include the exception type, so
            // one broken fix doesn't stop the fixes after it.
            Logger.LogWarning($"{name}: not applied - {e.GetType().Name}: {e.Message}");
        }
    }
}
