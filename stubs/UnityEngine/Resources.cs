// Stand-in for Unity's Resources: the search over every loaded object, active or not.
using System.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        /// <summary>Every object of the type that is loaded and not destroyed, including inactive ones.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Searches++;
            return Object.Alive.OfType<T>().ToArray();
        }

        // Every search made, of any type.
        public static int Searches;
    }
}
