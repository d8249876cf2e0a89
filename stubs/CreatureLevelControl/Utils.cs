// Stand-in for Creature Level & Loot Control's helpers: the server time request (CreatureLevelControl.Utils).
using System.Runtime.CompilerServices;

namespace CreatureLevelControl
{
    public static class Utils
    {
        // Every request sent, and the name of the last one.
        public static int requestsSent;
        public static string lastRequest;

        /// <summary>Runs on every inventory teleport check: asks the server for its time.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RequestServerTime()
        {
            requestsSent++;
            lastRequest = "CLLC GetServerTime";
        }
    }
}
