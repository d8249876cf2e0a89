// Stand-in for the game's location lists (LocationList): the game's own lists of places and of the plants that go with them.
using System.Collections.Generic;
using UnityEngine;

public class LocationList : MonoBehaviour
{
    static readonly List<LocationList> s_allLocationLists = new List<LocationList>();

    public List<ZoneSystem.ZoneVegetation> m_vegetation = new List<ZoneSystem.ZoneVegetation>();

    public static List<LocationList> GetAllLocationLists() => s_allLocationLists;

    void Awake() => s_allLocationLists.Add(this);

    void OnDestroy() => s_allLocationLists.Remove(this);
}
