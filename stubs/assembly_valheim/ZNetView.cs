// Stand-in for the game's network view of an object (ZNetView).
using UnityEngine;

public class ZNetView : MonoBehaviour
{
}
