// Stand-in for the Seasonality mod's winter snow on pieces (SnowBuildUp).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Seasonality
{
    public static class SnowBuildUp
    {
        // Snow piles up on a piece without a roof, and the piece's snow is drawn again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateSnow(WearNTear wnt)
        {
            if (!wnt.HaveRoof()) wnt.m_snowBuildup = Mathf.Min(1f, wnt.m_snowBuildup + 0.1f);
            wnt.UpdateSnowVisual();
        }
    }
}
