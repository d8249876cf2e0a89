// Stand-in for the game's building pieces (Piece).
using UnityEngine;

public class Piece : MonoBehaviour
{
}
