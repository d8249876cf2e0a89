// Stand-in for the game's creature AI base (BaseAI).
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public bool m_avoidWater = true;
}
