// Stand-in for the game's scene of network objects (ZNetScene).
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
}
