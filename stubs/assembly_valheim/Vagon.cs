// Stand-in for the game's carts (Vagon).
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
