// Stand-in for the game's network session (ZNet).
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
}
