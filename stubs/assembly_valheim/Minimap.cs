// Stand-in for the game's map (Minimap).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public static Minimap instance;

    public class PinData
    {
        public RectTransform m_uiElement;
    }

    public List<PinData> m_pins = new List<PinData>();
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
}
