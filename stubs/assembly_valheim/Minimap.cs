// Stand-in for the game's map (Minimap): what the player explored and the pins, saved with the character.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public int m_textureSize = 256;
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public List<PinData> m_pins = new List<PinData>();

    public enum PinType
    {
        Icon0,
        Player,
    }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public string m_author = "";
        public RectTransform m_uiElement;
    }

    void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public byte[] GetMapData()
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(8);
        ZPackage inner = new ZPackage();
        inner.Write(m_textureSize);
        for (int i = 0; i < m_explored.Length; i++) inner.Write(m_explored[i]);
        for (int i = 0; i < m_exploredOthers.Length; i++) inner.Write(m_exploredOthers[i]);
        int count = 0;
        foreach (PinData pin in m_pins)
            if (pin.m_save) count++;
        inner.Write(count);
        foreach (PinData pin in m_pins)
        {
            if (!pin.m_save) continue;
            inner.Write(pin.m_name);
            inner.Write(pin.m_pos);
            inner.Write((int)pin.m_type);
            inner.Write(pin.m_checked);
            inner.Write(pin.m_ownerID);
            inner.Write(pin.m_author.ToString());
        }
        inner.Write(ZNet.instance != null && ZNet.instance.IsReferencePositionPublic());
        pkg.WriteCompressed(inner);
        return pkg.GetArray();
    }

    public Texture2D m_mapTexture;
    public Texture2D m_forestMaskTexture;
    public Texture2D m_heightTexture;
    public float m_updateLocationsTimer;

    /// <summary>Runs every frame: counts down first, so the timer is exactly 5 on the frame the pins are refreshed.</summary>
    public void UpdateLocationPins(float dt)
    {
        m_updateLocationsTimer -= dt;
        if (m_updateLocationsTimer <= 0f)
        {
            m_updateLocationsTimer = 5f;
            // The game refreshes its location pins here.
        }
    }

    // Other players' pins, also in m_pins.
    public List<PinData> m_playerPins = new List<PinData>();
    public RectTransform m_pinRoot;

    // Gives each pin without one an icon under the pin root, in the order the pins were made.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePins()
    {
        foreach (PinData pin in m_pins)
        {
            if (pin.m_uiElement != null) continue;
            pin.m_uiElement = (RectTransform)new GameObject("pin", typeof(RectTransform)).transform;
            pin.m_uiElement.SetParent(m_pinRoot);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveMapData(PlayerProfile profile) => profile.m_mapData = GetMapData();
}
