/*
 * Picks a random delay spread evenly around an average. The spread is half the average, capped at
 * five minutes, so 60 s gives 45 to 75 s.
 */
using System;

namespace Utilities
{
    public static class RandomTimeSpanGenerator
    {
        static Random _Random = new Random(Environment.TickCount);
        public static TimeSpan Generate(TimeSpan averageValue)
        {
            int averageTimeSpan = (int)averageValue.TotalMilliseconds;
            int width = Math.Min(5 * 60 * 1000, averageTimeSpan / 2);
            return TimeSpan.FromMilliseconds(averageTimeSpan - width / 2 + _Random.Next(width));
        }
    }
}
