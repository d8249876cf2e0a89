// Stand-in for the game's zone system (ZoneSystem).
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
}
