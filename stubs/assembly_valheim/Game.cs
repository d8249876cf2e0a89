// Stand-in for the game's game session (Game).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    /// <summary>The world session starts (Unity's Start message).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    /// <summary>The world session ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
    }
}
