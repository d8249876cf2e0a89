// Stand-in for Creature Level & Loot Control's level circles on the map (CreatureLevelControl.WorldLevelMinimapCircles).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CreatureLevelControl
{
    public static class WorldLevelMinimapCircles
    {
        public static Color[] originalMapColors;
        public static Color[] originalForestColors;
        public static Color[] originalHeightColors;

        // Every run of the drawing.
        public static int drawCount;

        /// <summary>Draws the circles over the original colours, or puts the original colours back when they are off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawDistanceLevelCircles(Minimap minimap)
        {
            drawCount++;
            if (minimap == null || originalMapColors == null) return;
            Color[] map = (Color[])originalMapColors.Clone();
            if (CreatureLevelControl.difficultySecondFactor.Value == DifficultySecondFactor.Distance
                && CreatureLevelControl.displayDistanceFromSpawnCircles.Value == Toggle.On)
            {
                int width = minimap.m_mapTexture.width;
                int height = minimap.m_mapTexture.height;
                int spacing = Mathf.Max(1, width / 8);
                for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    float dx = x - width / 2f, dy = y - height / 2f;
                    int radius = (int)Mathf.Sqrt(dx * dx + dy * dy);
                    if (radius > 0 && radius % spacing == 0) map[y * width + x] = new Color(1f, 0f, 0f);
                }
            }
            minimap.m_mapTexture.SetPixels(map);
            minimap.m_mapTexture.Apply();
            minimap.m_forestMaskTexture.SetPixels(originalForestColors);
            minimap.m_forestMaskTexture.Apply();
            minimap.m_heightTexture.SetPixels(originalHeightColors);
            minimap.m_heightTexture.Apply();
        }

        public static class PatchMinimapCircles
        {
            /// <summary>Runs when the map starts: keeps copies of all three maps, then draws.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Minimap __instance)
            {
                originalMapColors = __instance.m_mapTexture.GetPixels();
                originalForestColors = __instance.m_forestMaskTexture.GetPixels();
                originalHeightColors = __instance.m_heightTexture.GetPixels();
                DrawDistanceLevelCircles(__instance);
            }
        }
    }
}
