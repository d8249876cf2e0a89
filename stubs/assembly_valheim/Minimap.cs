// Stand-in for the game's map (Minimap).
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;
    public float m_updateLocationsTimer;

    /// <summary>Runs every frame: counts down first, so the timer is exactly 5 on the frame the pins are refreshed.</summary>
    public void UpdateLocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer <= 0f)
        {
            m_updateLocationsTimer = 5f;
            // The game refreshes its location pins here.
        }
    }
}
