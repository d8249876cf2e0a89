// Stand-in for the game's game session (Game).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // Leaving a world; mods hook it to drop what they kept for that world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
    }
}
