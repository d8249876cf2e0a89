// Stand-in for Worldhalla's world generator extensions (WorldGeneratorExtension): the build each world generator was given.
using System.Runtime.CompilerServices;

namespace Worldhalla.Plugin.Core.Extensions
{
    public static class WorldGeneratorExtension
    {
        static readonly ConditionalWeakTable<WorldGenerator, WorldGenerationTask> s_tasks =
            new ConditionalWeakTable<WorldGenerator, WorldGenerationTask>();

        public static void SetTask(this WorldGenerator generator, WorldGenerationTask task)
        {
            s_tasks.Remove(generator);
            s_tasks.Add(generator, task);
        }

        // The task Pregenerate started for this generator; null when Worldhalla does not build its world.
        public static WorldGenerationTask GetTask(this WorldGenerator generator) =>
            s_tasks.TryGetValue(generator, out WorldGenerationTask task) ? task : null;

        // The built world, waiting for the build; null when Worldhalla does not build this generator's world.
        public static WorldStateWrapper GetState(this WorldGenerator generator) => generator.GetTask()?.Completion.Result;
    }
}
