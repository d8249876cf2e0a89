// Stand-in for the game's creatures and players (Character).
using UnityEngine;

public class Character : MonoBehaviour
{
}
