// Stand-in for the game's pickable plants and items (Pickable).
using UnityEngine;

public class Pickable : MonoBehaviour
{
}
