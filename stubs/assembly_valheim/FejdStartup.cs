// Stand-in for the game's main menu (FejdStartup).
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public void Start() => instance = this;
}
