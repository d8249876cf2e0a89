// Stand-in for the game's fish (Fish).
using UnityEngine;

public class Fish : MonoBehaviour
{
}
