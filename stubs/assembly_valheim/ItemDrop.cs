// Stand-in for the game's items (ItemDrop and its ItemData).
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}
