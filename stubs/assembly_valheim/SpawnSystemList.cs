// Stand-in for the game's lists of spawn entries (SpawnSystemList).
using System.Collections.Generic;

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}
