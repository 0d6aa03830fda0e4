/*
 * Gives each thread its own Random, seeded from the tick count and incremented atomically per
 * thread, so threads created together get distinct seeds.
 */
using System;
using System.Threading;

namespace Utilities
{
    public static class StaticRandom
    {
        #region Static Members
        private static int seed;

        private static readonly ThreadLocal<Random> _threadLocal = new ThreadLocal<Random>(
            () => new Random(Interlocked.Increment(ref seed))
        );

        static StaticRandom()
        {
            seed = Environment.TickCount;
        }

        public static Random Instance => _threadLocal.Value;
        #endregion

    }
}
