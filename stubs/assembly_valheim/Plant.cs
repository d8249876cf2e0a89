// Stand-in for the game's growing plants (Plant).
using UnityEngine;

public class Plant : MonoBehaviour
{
    // Null on the see-through placement preview.
    public ZNetView m_nview;
}
