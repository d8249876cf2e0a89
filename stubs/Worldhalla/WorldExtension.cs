// Stand-in for Worldhalla's world extensions (WorldExtension): which generator builds a world, kept by the world's id.
using System.Collections.Generic;

namespace Worldhalla.Plugin.Core.Extensions
{
    public static class WorldExtension
    {
        static readonly Dictionary<long, GeneratorBinding> s_bindings = new Dictionary<long, GeneratorBinding>();

        public static void SetGenerator(this World world, GeneratorBinding binding)
        {
            lock (s_bindings) s_bindings[world.m_uid] = binding;
        }

        // Null for a world no Worldhalla generator builds.
        public static GeneratorBinding GetGenerator(this World world)
        {
            if (world == null) return null;
            lock (s_bindings) return s_bindings.TryGetValue(world.m_uid, out GeneratorBinding binding) ? binding : null;
        }
    }
}
