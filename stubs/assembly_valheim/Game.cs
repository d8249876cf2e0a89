// Stand-in for the game's game session (Game).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;
}
