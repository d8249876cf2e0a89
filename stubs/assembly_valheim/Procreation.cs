// Stand-in for the game's breeding of tamed creatures (Procreation).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Procreation : MonoBehaviour
{
    public int m_requiredLovePoints = 4;

    ZNetView m_nview;
    Tameable m_tameable;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_tameable = GetComponent<Tameable>();
    }

    // Run every few seconds: a tamed creature gains a love point, and has its young once it has enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (!m_tameable.IsTamed()) return;
        ZDO zdo = m_nview.GetZDO();
        int points = zdo.GetInt("lovePoints") + 1;
        if (points >= m_requiredLovePoints)
        {
            points = 0;
            new GameObject(name + " offspring").transform.position = transform.position;
        }
        zdo.Set("lovePoints", points);
    }
}
