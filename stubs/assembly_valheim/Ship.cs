// Stand-in for the game's ships (Ship).
using UnityEngine;

public class Ship : MonoBehaviour
{
}
