// Stand-in for the game's items (ItemDrop and its ItemData).
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;

        // What every item of one kind has in common; items of a kind share one instance.
        public class SharedData
        {
            public string m_name = "";
        }
        public bool m_pickedUp;
    }
}
