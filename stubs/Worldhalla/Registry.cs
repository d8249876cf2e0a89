// Stand-in for Worldhalla's registry of world generators (Registry).
using System.Collections.Generic;

namespace Worldhalla.Plugin.Core
{
    public static class Registry
    {
        static readonly Dictionary<string, RegisteredGenerator> s_generators = new Dictionary<string, RegisteredGenerator>();

        public static void Register(RegisteredGenerator generator) => s_generators[generator.Guid] = generator;

        public static bool FindByGuid(string guid, out RegisteredGenerator generator) =>
            s_generators.TryGetValue(guid, out generator);
    }
}
