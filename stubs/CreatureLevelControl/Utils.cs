// Stand-in for Creature Level & Loot Control's helpers: the server time request and the mod's own clock of the server's time (CreatureLevelControl.Utils).
using System.Runtime.CompilerServices;
using UnityEngine;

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

        // The server's time at its last answer, and the local time the answer came; in between, the mod moves it forward itself.
        public static double serverTime;
        static float answeredAt;

        /// <summary>The server's answer to a request.</summary>
        public static void OnServerTime(double time)
        {
            serverTime = time;
            answeredAt = Time.unscaledTime;
        }

        public static double GetServerTime() => serverTime + (Time.unscaledTime - answeredAt);
    }
}
