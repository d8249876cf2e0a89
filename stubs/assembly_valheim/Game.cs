// Stand-in for the game's game session (Game).
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // A world starts.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}
