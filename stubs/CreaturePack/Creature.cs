// Stand-in for the CreatureManager library that creature mods bundle: a creature and its spawn entries (CreatureManager.Creature).
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace CreatureManager
{
    public class Creature
    {
        public static List<SpawnSystem.SpawnData> lastRegisteredSpawns = new List<SpawnSystem.SpawnData>();
        public static readonly List<Creature> registeredCreatures = new List<Creature>();

        // Every run of AddToSpawnSystem.
        public static int addCount;

        public readonly string name;

        public Creature(string name)
        {
            this.name = name;
            registeredCreatures.Add(this);
        }

        /// <summary>Runs each time an area's spawn system wakes: swaps the entries it added last time for new ones.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddToSpawnSystem(SpawnSystem spawnSystem)
        {
            addCount++;
            List<SpawnSystem.SpawnData> spawners = spawnSystem.m_spawnLists[0].m_spawners;
            foreach (SpawnSystem.SpawnData old in lastRegisteredSpawns) spawners.Remove(old);
            lastRegisteredSpawns.Clear();
            foreach (Creature creature in registeredCreatures)
            {
                SpawnSystem.SpawnData data = new SpawnSystem.SpawnData { m_name = creature.name };
                spawners.Add(data);
                lastRegisteredSpawns.Add(data);
            }
        }
    }
}
