// Stand-in for the game's map (Minimap).
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
}
