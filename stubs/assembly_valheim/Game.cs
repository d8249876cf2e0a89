// Stand-in for the game's game session (Game).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    // Leaves the world; fixes that keep per-world state clear it after this.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
    }
}
