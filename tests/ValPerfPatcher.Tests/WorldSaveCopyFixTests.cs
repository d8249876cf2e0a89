/*
 * These tests check that ZDOMan.PrepareSave, as patched, copies only the objects in zones changed
 * since the last save, while SaveAsync still writes the same files as a full unpatched copy.
 * Folder makes a fresh temp directory for each save. Files lists each file's name with its Base64
 * content, sorted by path, so two save folders can be compared as plain values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ValPerfPatcher.Tests
{
    [Collection("game")]
    public sealed class WorldSaveCopyFixTests
    {
        public WorldSaveCopyFixTests(Game game)
        {
        }

        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ValPerfPatcher.Tests",
            Guid.NewGuid().ToString("N"))).FullName;

        static (string, string)[] Files(string folder) => Directory.GetFiles(folder).OrderBy(f => f)
            .Select(f => (Path.GetFileName(f), Convert.ToBase64String(File.ReadAllBytes(f)))).ToArray();

        [Fact]
        public void CopiesOnlyTheChangedZonesAndWritesTheSameFiles()
        {
            // 10,000 objects in 100 zones, saved once; then one object moves in each of two zones.
            var world = new ZDOMan();
            var objects = new List<ZDO>();
            // x is i % 100 * 64 and z is i / 100 % 20, so i = 5 lands at (320, 0) and i = 105 at
            // (320, 1). Objects 5 and 17 lie in different columns.
            for (int i = 0; i < 10000; i++)
                objects.Add(world.CreateNewZDO(new Vector3(i % 100 * 64f, 0f, i / 100 % 20), 1));
            world.PrepareSave();
            world.SaveAsync(Folder());
            // Nothing changed since: nothing is copied.
            world.PrepareSave();
            // With nothing changed since the save, the patched PrepareSave copies nothing.
            Assert.Empty(world.m_saveData);
            objects[5].SetPosition(objects[5].GetPosition() + Vector3.up);
            objects[17].SetPosition(objects[17].GetPosition() + Vector3.up);

            world.PrepareSave();
            // Two changed zones of 100 objects each give 200 copies.
            Assert.Equal(200, world.m_saveData.Count);
            string with = Folder();
            world.SaveAsync(with);

            var prepare = AccessTools.Method(typeof(ZDOMan), nameof(ZDOMan.PrepareSave));
            // This removes only the plugin's own patch, so PrepareSave falls back to copying
            // everything.
            new Harmony(Plugin.Guid).Unpatch(prepare, HarmonyPatchType.All, Plugin.Guid);
            try
            {
                // The same two zones again, with the same data.
                objects[5].SetPosition(objects[5].GetPosition());
                objects[17].SetPosition(objects[17].GetPosition());
                world.PrepareSave();
                // Unpatched, all 10,000 objects are copied.
                Assert.Equal(10000, world.m_saveData.Count);
                string without = Folder();
                world.SaveAsync(without);
                // Equal names and bytes show that the partial copy saves the same world as the
                // full one.
                Assert.Equal(Files(without), Files(with));
            }
            finally
            {
                // Reapplying with a logger keeps the patch in place for later tests in the
                // collection.
                WorldSaveCopyFix.Apply(new Harmony(Plugin.Guid), BepInEx.Logging.Logger.CreateLogSource(Plugin.Name));
            }
        }
    }
}
