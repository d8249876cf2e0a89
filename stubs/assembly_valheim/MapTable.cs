// Stand-in for the game's map tables (MapTable).
using UnityEngine;

public class MapTable : MonoBehaviour
{
}
