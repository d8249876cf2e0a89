// Stand-in for Creature Level & Loot Control's item setup and its record of an item's original values (CreatureLevelControl.ItemControl, CreatureLevelControl.OriginalItemData).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CreatureLevelControl
{
    public class OriginalItemData : MonoBehaviour
    {
        // Every Init run, by any item.
        public static int initCount;

        public string originalName;

        public void Init()
        {
            initCount++;
            originalName = gameObject.name;
        }
    }

    public static class ItemControl
    {
        public static class PatchConfigReading
        {
            /// <summary>Runs on every world load for every item: adds another record each time.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(GameObject item)
            {
                item.AddComponent<OriginalItemData>().Init();
            }
        }
    }
}
