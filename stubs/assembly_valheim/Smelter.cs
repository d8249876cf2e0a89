// Stand-in for the game's smelters, kilns and furnaces (Smelter).
using UnityEngine;

public class Smelter : MonoBehaviour
{
}
