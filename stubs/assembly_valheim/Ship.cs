// Stand-in for the game's ships (Ship).
using UnityEngine;

public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full,
    }

    public ZNetView m_nview;
    public Speed m_speed;

    /// <summary>The sail is up at half and full speed.</summary>
    public bool IsSailUp() => m_speed == Speed.Half || m_speed == Speed.Full;
}
