// Stand-in for the game's character profile (PlayerProfile): what a character save stores.
using System.IO;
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
        var pkg = new ZPackage();
        player.Save(pkg);
        m_playerData = pkg.GetArray();
        if (Minimap.instance != null) Minimap.instance.SaveMapData(this);
    }

    public void SaveLogoutPoint()
    {
        if (Player.m_localPlayer == null) return;
        m_logoutPoint = Player.m_localPlayer.transform.position;
        m_haveLogoutPoint = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Save()
    {
        m_saves++;
        return SavePlayerToDisk();
    }

    public byte[] m_playerData;
    // A file of its own for each profile, so that saves never share one.
    public string m_filename = Path.Combine(Path.GetTempPath(), "characters", System.Guid.NewGuid().ToString("N") + ".fch");

    // The file: player data, map data and logout point in one package, followed by its hash.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        var pkg = new ZPackage();
        pkg.Write(m_playerData ?? new byte[0]);
        pkg.Write(m_mapData ?? new byte[0]);
        pkg.Write(m_haveLogoutPoint);
        pkg.Write(m_logoutPoint);
        byte[] hash = pkg.GenerateHash();
        byte[] data = pkg.GetArray();
        var writer = new FileWriter(m_filename);
        writer.m_binary.Write(data.Length);
        writer.m_binary.Write(data);
        writer.m_binary.Write(hash.Length);
        writer.m_binary.Write(hash);
        writer.Finish();
        return true;
    }
}
