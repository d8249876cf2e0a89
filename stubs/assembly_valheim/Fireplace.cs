// Stand-in for the game's fires and torches (Fireplace).
using UnityEngine;

public class Fireplace : MonoBehaviour
{
}
