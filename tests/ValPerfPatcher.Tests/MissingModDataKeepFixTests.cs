/*
 * Checks that location records and objects of a mod that is not loaded survive a load, a save and
 * a nearby spawn, and come back once the mod returns. Play loads a world holding a game location
 * and a mod location into a ZoneSystem that knows only the game's, and saves it. It then has
 * ZNetScene meet a ZDO whose prefab it does not know. HasModCave reads the save into a ZoneSystem
 * that knows both. The same play with the plug-in's patches removed must lose both, which shows
 * the patches do the keeping; they are put back afterwards.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class MissingModDataKeepFixTests
    {
        public MissingModDataKeepFixTests(Game game)
        {
        }

        // A world file with a record of the game's "Cave" and of a mod's "ModCave".
        static ZPackage WorldFile()
        {
            var file = new ZPackage();
            // The record count, then the name, position and placed flag of each record.
            file.Write(2);
            file.Write("Cave");
            file.Write(Vector3.zero);
            file.Write(true);
            file.Write("ModCave");
            file.Write(new Vector3(640f, 5f, 128f));
            file.Write(false);
            // A new package over the written bytes is read from the start.
            return new ZPackage(file.GetArray());
        }

        static ZoneSystem Zones(params string[] locations)
        {
            var zones = new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            foreach (string name in locations) zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name });
            return zones;
        }

        static bool HasModCave(ZPackage saved)
        {
            ZoneSystem back = Zones("Cave", "ModCave");
            back.LoadLocations(new ZPackage(saved.GetArray()));
            // The mod's record must come back with its name and still unplaced, as it was in the
            // file.
            return back.m_locationInstances.Values.Any(l => l.m_location.m_prefabName == "ModCave" && !l.m_placed);
        }

        // Loaded, saved and near a player while the mod is missing; then read with the mod back.
        static (bool record, bool obj) Play()
        {
            ZoneSystem zones = Zones("Cave");
            zones.LoadLocations(WorldFile());
            var saved = new ZPackage();
            zones.SaveLocations(saved);

            var world = new ZDOMan();
            // No prefab the scene knows has this hash, as with an object of a missing mod.
            ZDO modObject = world.CreateNewZDO(new Vector3(2f, 0f, 2f), 424242);
            new GameObject("ZNetScene").AddComponent<ZNetScene>().CreateObject(modObject);
            // The object was kept if its ZDO is still in the manager after CreateObject.
            return (HasModCave(saved), world.GetZDO(modObject.m_uid) != null);
        }

        [Fact]
        public void KeepsRecordsAndObjectsOfAMissingMod()
        {
            Assert.Equal((true, true), Play());

            var harmony = new Harmony(Plugin.Guid);
            var methods = new[] { "LoadLocations", "GetLocation", "SaveLocations" }
                .Select(m => AccessTools.Method(typeof(ZoneSystem), m))
                .Append(AccessTools.Method(typeof(ZNetScene), nameof(ZNetScene.CreateObject))).ToList();
            // Removes only this plug-in's patches from the four methods.
            methods.ForEach(m => harmony.Unpatch(m, HarmonyPatchType.All, Plugin.Guid));
            try
            {
                Assert.Equal((false, false), Play());
            }
            finally
            {
                // Puts the patches back so the later tests in the run still have them.
                MissingModDataKeepFix.Apply(new Harmony(Plugin.Guid), BepInEx.Logging.Logger.CreateLogSource(Plugin.Name));
            }
        }

        [Fact]
        public void AnotherWorldsSaveLeavesTheRecordsOut()
        {
            Zones("Cave").LoadLocations(WorldFile());
            var other = new ZPackage();
            Zones("Cave").SaveLocations(other);
            // A ZoneSystem that did not load this world's file saves without the held records.
            Assert.False(HasModCave(other));
        }
    }
}
