// Stand-in for the game's position, velocity and rotation sync of a networked object (ZSyncTransform).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Character m_character;
    public Projectile m_projectile;
    public bool m_wasOwner;
    public Vector3 m_positionCached;
    public Vector3 m_velocityCached;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_character = GetComponent<Character>();
        m_projectile = GetComponent<Projectile>();
    }

    // The owner writes what changed since the last call; on becoming owner it writes everything once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OwnerSync()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo == null || !zdo.IsOwner())
        {
            m_wasOwner = false;
            return;
        }
        bool all = !m_wasOwner;
        m_wasOwner = true;
        Vector3 position = m_body != null ? m_body.position : transform.position;
        if (all || position != m_positionCached)
        {
            zdo.SetPosition(position);
            m_positionCached = position;
        }
        if (m_body != null)
        {
            Vector3 velocity = m_body.linearVelocity;
            if (all || velocity != m_velocityCached)
            {
                zdo.Set(ZDOVars.s_velHash, velocity);
                m_velocityCached = velocity;
            }
        }
        if (all || transform.hasChanged)
        {
            if (m_syncRotation)
                zdo.SetRotation(m_body != null ? m_body.rotation : transform.rotation);
            if (m_syncScale)
                zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            transform.hasChanged = false;
        }
    }
}
