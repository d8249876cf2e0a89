// Stand-in for the Server Devcommands mod's permissions (ServerDevcommands.PermissionManager).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ServerDevcommands
{
    public static class PermissionManager
    {
        // Per section (lower case), the hashes of the features allowed; a section not listed allows everything.
        public static readonly Dictionary<string, HashSet<int>> Allowed = new Dictionary<string, HashSet<int>>();

        // The section name the last check looked up, for the tests.
        public static string Last;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetFeaturePermissionByHash(string section, int hash)
        {
            Last = section.ToLower();
            return !Allowed.TryGetValue(Last, out HashSet<int> allowed) || allowed.Contains(hash);
        }
    }
}
