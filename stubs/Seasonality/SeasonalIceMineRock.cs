// Stand-in for the Seasonality mod's shore ice (SeasonalIceMineRock): every piece is listed and shown only in winter.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Seasonality
{
    public class SeasonalIceMineRock : MonoBehaviour
    {
        public static List<SeasonalIceMineRock> m_instances = new List<SeasonalIceMineRock>();

        public ZNetView m_nview;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_instances.Add(this);
        }

        // Shows or hides every piece for the current season; a piece that has gone stops the walk.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateAll()
        {
            foreach (SeasonalIceMineRock rock in m_instances) rock.UpdateSeason();
        }

        private void UpdateSeason()
        {
            if (!m_nview.IsValid()) return;
            bool winter = SeasonTime.m_currentSeason == Season.Winter;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = winter;
        }
    }
}
