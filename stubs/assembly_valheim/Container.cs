// Stand-in for the game's containers (Container).
using UnityEngine;

public class Container : MonoBehaviour
{
}
