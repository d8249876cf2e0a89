// Stand-in for the game's taming of a creature (Tameable).
using UnityEngine;

public class Tameable : MonoBehaviour
{
    bool m_tamed;

    public void Tame() => m_tamed = true;
    public bool IsTamed() => m_tamed;
}
