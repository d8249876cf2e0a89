// Stand-in for the game's character profile (PlayerProfile): what a character save stores.
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerProfile
{
    public byte[] m_mapData;
    public Vector3 m_logoutPoint;
    public bool m_haveLogoutPoint;
    public int m_saves;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerData(Player player)
    {
        if (Minimap.instance != null) m_mapData = Minimap.instance.GetMapData();
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer == null) return;
        m_logoutPoint = Player.m_localPlayer.transform.position;
        m_haveLogoutPoint = true;
    }

    public bool Save()
    {
        m_saves++;
        return true;
    }
}
