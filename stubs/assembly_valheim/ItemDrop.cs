// Stand-in for the game's items (ItemDrop and its ItemData).
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public bool m_pickedUp;
    }
}
