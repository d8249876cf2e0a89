// Stand-in for the game's component that keeps an object afloat in water (Floating).
using UnityEngine;

public class Floating : MonoBehaviour
{
}
