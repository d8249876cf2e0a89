// Stand-in for the game's ground check of static objects such as rocks and stumps (StaticPhysics).
using System.Runtime.CompilerServices;
using UnityEngine;

public class StaticPhysics : MonoBehaviour
{
    public float m_updateTime;
    public bool m_falling;
    // Height of the ground under the object; dig it away (lower it) and the next check makes the object fall.
    public float m_groundHeight;

    // Checks the ground under the object again 0.3 s after the last check, unless it is already falling.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SUpdate(float time, Vector2s referencePos)
    {
        if (!m_falling && time > m_updateTime)
        {
            m_updateTime = time + 0.3f;
            if (transform.position.y > m_groundHeight + 0.1f)
                m_falling = true;
        }
    }
}
