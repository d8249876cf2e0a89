// Stand-in for the game's fish (Fish): they swim to waypoints just under the water's surface and leap now and then.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Fish : MonoBehaviour
{
    public float m_height = 0.2f;
    public float m_speed = 1f;
    public float m_jumpForce = 5f;
    // Stand-in: set while the fish is on a line.
    public bool m_hooked;

    public ZNetView m_nview;
    public Rigidbody m_body;
    public ItemDrop m_itemDrop;
    public Vector3 m_waypoint;
    public bool m_haveWaypoint;
    public bool m_isJumping;
    // The level of the water the fish is in; -10000 when none.
    public float m_inWater = -10000f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_itemDrop = GetComponent<ItemDrop>();
    }

    public bool IsHooked() => m_hooked;

    // Swims on towards its waypoint, picking a new one when it has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (!m_haveWaypoint)
        {
            m_haveWaypoint = RandomizeWaypoint(true, fixedDeltaTime);
            return;
        }
        Vector3 position = transform.position;
        Vector3 toGo = m_waypoint - position;
        float step = m_speed * fixedDeltaTime;
        if (toGo.magnitude <= step)
        {
            position = m_waypoint;
            m_haveWaypoint = false;
        }
        else
        {
            position += toGo.normalized * step;
        }
        if (m_body != null) m_body.position = position;
        transform.position = position;
    }

    // A new waypoint up to 10 m away, just under the water's surface; false where the water is too shallow.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RandomizeWaypoint(bool canHook, float fixedDeltaTime)
    {
        if (ZoneSystem.instance == null) return false;
        Vector3 position = transform.position;
        var waypoint = new Vector3(position.x + Random.Range(-10f, 10f), ZoneSystem.instance.m_waterLevel - m_height,
            position.z + Random.Range(-10f, 10f));
        if (ZoneSystem.instance.GetGroundHeight(waypoint) + m_height > waypoint.y) return false;
        m_waypoint = waypoint;
        return true;
    }

    // Leaps out of the water unless already in a leap.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsiderJump(float fixedDeltaTime)
    {
        if (m_isJumping) return;
        m_isJumping = true;
        if (m_body != null) m_body.linearVelocity += Vector3.up * m_jumpForce;
    }

    // Shows or hides the fish's renderers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetVisible(bool visible)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
    }
}
