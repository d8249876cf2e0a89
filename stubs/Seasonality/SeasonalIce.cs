// Stand-in for the Seasonality mod's icebergs (SeasonalIce).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Seasonality
{
    public class SeasonalIce : MonoBehaviour
    {
        public ZNetView m_nview;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() => m_nview = GetComponent<ZNetView>();
    }
}
