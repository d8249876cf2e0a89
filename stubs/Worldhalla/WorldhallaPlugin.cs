// Stand-in for Worldhalla's plug-in (WorldhallaPlugin): on Awake it hooks WorldGenerator.Pregenerate to start building the worlds it generates, and the game's biome lookups to answer from the built world.
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.Plugin
{
    [BepInPlugin("dev.gurebu.worldhalla", "Worldhalla", "0.4.0")]
    public class WorldhallaPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            var harmony = new Harmony("dev.gurebu.worldhalla");
            harmony.Patch(AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.Pregenerate)),
                prefix: new HarmonyMethod(typeof(WorldhallaPlugin), nameof(PregeneratePrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.GetBiome)),
                prefix: new HarmonyMethod(typeof(WorldhallaPlugin), nameof(GetBiomePrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(WorldGenerator), nameof(WorldGenerator.GetBiomeHeight)),
                prefix: new HarmonyMethod(typeof(WorldhallaPlugin), nameof(GetBiomeHeightPrefix)));
        }

        // Starts the build of a world Worldhalla generates and binds it to this generator.
        static void PregeneratePrefix(WorldGenerator __instance)
        {
            var binding = WorldExtension.GetGenerator(__instance.m_world) as CompatibleGeneratorBinding;
            if (binding == null) return;
            WorldGeneratorExtension.SetTask(__instance,
                WorldGenerationTask.Start(binding.Generator, __instance.m_world.m_seed, binding.GeneratorSettings));
        }

        // On a world Worldhalla builds, the game's lookups answer from the built world.
        static bool GetBiomePrefix(WorldGenerator __instance, float __0, float __1, ref Heightmap.Biome __result)
        {
            WorldStateWrapper state = __instance.GetState();
            if (state == null) return true;
            __result = state.GetBiome(__0, __1);
            return false;
        }

        static bool GetBiomeHeightPrefix(WorldGenerator __instance, Heightmap.Biome __0, float __1, float __2, ref Color __3,
            ref float __result)
        {
            WorldStateWrapper state = __instance.GetState();
            if (state == null) return true;
            __result = state.GetHeight(__0, __1, __2, out __3);
            return false;
        }
    }
}
