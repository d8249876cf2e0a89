// Stand-in for the game's arrows, bolts and thrown things (Projectile).
using UnityEngine;

public class Projectile : MonoBehaviour
{
}
