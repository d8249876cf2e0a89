// Stand-in for the game's creature spawner of an area (SpawnSystem).
using System.Collections.Generic;
using UnityEngine;

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}
