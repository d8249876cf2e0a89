// Stand-in for the game's main menu (FejdStartup).
using System.Runtime.CompilerServices;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => instance = this;
}
