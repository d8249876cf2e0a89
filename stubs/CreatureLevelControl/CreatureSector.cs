// Stand-in for Creature Level & Loot Control's area level text on the minimap (CreatureLevelControl.CreatureSector).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CreatureLevelControl
{
    public class CreatureSector
    {
        public static GameObject minimapSectorText;

        // Every rebuild of the text.
        public static int textUpdates;

        public static class PatchMinimapSectorUpdate
        {
            /// <summary>Runs every frame: builds the text for the area the player is in.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix()
            {
                if (minimapSectorText == null) return;
                textUpdates++;
                Vector3 position = Player.m_localPlayer == null ? Vector3.zero : Player.m_localPlayer.transform.position;
                int sectorX = Mathf.FloorToInt(position.x / 64f), sectorY = Mathf.FloorToInt(position.z / 64f);
                int level = 1 + (int)(new Vector3(position.x, 0f, position.z).magnitude / 1000f);
                minimapSectorText.name = "Sector " + sectorX + "," + sectorY + ": level " + level;
            }
        }
    }
}
