// Stand-in for Worldhalla's world build (WorldGenerationTask): builds a world from generator, seed and settings in the background.
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Worldhalla.API.Settings;

namespace Worldhalla.Plugin.Core
{
    public class WorldGenerationTask
    {
        // How long a build works, in milliseconds.
        public static int BuildMilliseconds = 300;

        // How many builds Start has begun, and how many were cancelled.
        public static int Started;
        public static int Cancelled;

        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();

        WorldGenerationTask(RegisteredGenerator generator, int seed, ISettings settings)
        {
            byte[] blob = settings?.SaveToBinaryBlob() ?? Array.Empty<byte>();
            CancellationToken token = m_cancel.Token;
            Completion = Task.Run(async () =>
            {
                await Task.Delay(BuildMilliseconds, token);
                return new WorldStateWrapper(seed, blob);
            }, token);
        }

        public Task<WorldStateWrapper> Completion { get; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static WorldGenerationTask Start(RegisteredGenerator generator, int seed, ISettings settings)
        {
            Interlocked.Increment(ref Started);
            return new WorldGenerationTask(generator, seed, settings);
        }

        public void Cancel()
        {
            Interlocked.Increment(ref Cancelled);
            m_cancel.Cancel();
        }
    }
}
