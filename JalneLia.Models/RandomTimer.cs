/*
 * Produces random delays and durations from one lazily created, clock-seeded Random that all
 * callers share. Every helper draws from Random.Next, whose upper bound is exclusive, so the
 * Milliseconds defaults give 50 to 4999.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace JalneLia.Models
{
    public static class RandomTimer
    {
        private static Random _randomGenerator;
        private static Random RandomGenerator => _randomGenerator ?? (_randomGenerator = new Random((int)(DateTime.Now.Ticks)));
        public static TimeSpan Timespan(int min = 50, int max = 5000) => TimeSpan.FromMilliseconds(RandomGenerator.Next(min, max));

        public static int Milliseconds(int min = 50, int max = 5000) => RandomGenerator.Next(min, max);

        /// <summary>
        /// Returns whole minutes in milliseconds: the defaults yield 1 to 4 minutes, that is 60000
        /// to 240000.
        /// </summary>
        public static int Minutes(int min = 1, int max = 5) => RandomGenerator.Next(min, max) * 60000;

        public static async Task Delay(CancellationToken i_Token = default, int min = 50, int max = 5000) => await Task.Delay(RandomGenerator.Next(min, max), i_Token);

        public static int BackoffDelayMs(int attempt, int baseDelayMs = 2000, int maxDelayMs = 60000)
        {
            // Exponential backoff with jitter, with the exponent stopping at 15. Attempt 3 gives a
            // cap of 16000 and a delay of 8000 to 16000. Attempt 5 would give 64000, capped to
            // 60000, so the delay is 30000 to 60000.
            var cap = Math.Min(baseDelayMs * (int)Math.Pow(2, Math.Min(attempt, 15)), maxDelayMs);
            var half = cap / 2;
            return RandomGenerator.Next(half, cap + 1);
        }

        public static async Task BackoffDelay(int attempt, CancellationToken i_Token, int baseDelayMs = 2000, int maxDelayMs = 60000)
            => await Task.Delay(BackoffDelayMs(attempt, baseDelayMs, maxDelayMs), i_Token);
    }
}
