// Stand-in for the Seasonality mod's frozen water (FrozenZones): a zone's solid ice surface over its water, and the
// slipping on it.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Seasonality
{
    public class FrozenZones : MonoBehaviour
    {
        private static Material s_ice;

        public MeshCollider m_surfaceCollider;
        public WaterVolume m_waterVolume;
        private Material m_waterMaterial;

        internal static bool Frozen =>
            SeasonTime.m_currentSeason == Season.Winter && Configs.m_waterFreezes != null && Configs.m_waterFreezes.Value == Toggle.On;

        // Lays a 64 m square of solid surface over the zone's water, on the Water layer, solid only while frozen.
        private void Awake()
        {
            m_waterVolume = GetComponentInChildren<WaterVolume>();
            if (m_waterVolume == null) return;
            var surface = new GameObject("FrozenSurface") { layer = LayerMask.NameToLayer("Water") };
            surface.transform.SetParent(transform);
            float level = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : m_waterVolume.transform.position.y;
            surface.transform.position = new Vector3(transform.position.x, level, transform.position.z);
            m_surfaceCollider = surface.AddComponent<MeshCollider>();
            m_surfaceCollider.sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(64f, 0f, 64f)) };
            if (Frozen) FreezeWater();
            else ThawWater();
        }

        private void OnDestroy()
        {
            if (m_surfaceCollider != null) Destroy(m_surfaceCollider.gameObject);
        }

        // The surface turns solid and the water takes the ice look.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreezeWater()
        {
            if (m_surfaceCollider != null) m_surfaceCollider.enabled = true;
            MeshRenderer water = m_waterVolume != null ? m_waterVolume.m_waterSurface : null;
            if (water == null) return;
            if (s_ice == null) s_ice = new Material(Shader.Find("Seasonality/Ice"));
            if (water.sharedMaterial != s_ice) m_waterMaterial = water.sharedMaterial;
            water.sharedMaterial = s_ice;
        }

        // The surface lets everything through again and the water gets its own look back.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ThawWater()
        {
            if (m_surfaceCollider != null) m_surfaceCollider.enabled = false;
            MeshRenderer water = m_waterVolume != null ? m_waterVolume.m_waterSurface : null;
            if (water != null && m_waterMaterial != null) water.sharedMaterial = m_waterMaterial;
        }

        // Puts frozen water on the zone template when the zone system starts.
        public static class ZoneSystem_Start_Patch
        {
            // Stand-in: the zone template the game hands out.
            public static GameObject m_zoneTemplate;

            public static void Postfix(ZoneSystem __instance)
            {
                if (m_zoneTemplate != null) m_zoneTemplate.AddComponent<FrozenZones>();
            }
        }

        // Seasonality's answer to whether a walking character slips: always on a frozen surface.
        public static class Character_UpdateWalking_Patch
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool ForceSlipOnWater(Character instance, bool originalValue)
            {
                if (instance == null || instance.m_lastGroundCollider == null) return originalValue;
                foreach (FrozenZones zone in FindObjectsOfType<FrozenZones>())
                    if (zone.m_surfaceCollider != null && zone.m_surfaceCollider.enabled
                        && zone.m_surfaceCollider == instance.m_lastGroundCollider)
                        return true;
                return originalValue;
            }
        }
    }
}
