// Stand-in for the game's bodies of water (WaterVolume).
using UnityEngine;

public class WaterVolume : MonoBehaviour
{
    public MeshRenderer m_waterSurface;
}
