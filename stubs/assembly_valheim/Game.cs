// Stand-in for the game's game session (Game): the character save, its 30-minute timer and the frame update.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static Game instance;

    public float m_saveTimer;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update() => UpdateSaving(Time.deltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateSaving(float dt)
    {
        m_saveTimer += dt;
        if (m_saveTimer > 1800f)
        {
            m_saveTimer = 0f;
            SavePlayerProfile(false, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint, bool isFromRpc)
    {
        if (Player.m_localPlayer != null) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        if (setLogoutPoint) m_playerProfile.SaveLogoutPoint();
        m_playerProfile.Save();
    }

    // Leaving a world: the character is saved; mods hook it to drop what they kept for that world.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() => SavePlayerProfile(true, false);

    /// <summary>The world session starts (Unity's Start message).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }
}
