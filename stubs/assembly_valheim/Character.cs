// Stand-in for the game's creatures and players (Character).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public Vector3 m_moveDir;
    public float m_slipperySpeed = 1f;

    // On slippery ground the character turns to face its slide, which is zero while nothing is pressed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        Vector3 slide = m_moveDir * m_slipperySpeed;
        transform.rotation = Quaternion.LookRotation(slide);
    }
}
