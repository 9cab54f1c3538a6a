/*
 * Turns a speed value into multipliers. The excess over 1 is clamped to between 0 and 2, and NaN
 * counts as 0. For example, a speed of 2 gives a radius multiplier of 1.1 and a tick-rate
 * multiplier of 1.2.
 */
namespace WarlockMod
{
    using System;

    internal static class HadarScaling
    {
        private static float Bonus(float speed)
        {
            return float.IsNaN(speed) ? 0f : Math.Min(2f, Math.Max(0f, speed - 1f));
        }

        internal static float RadiusMultiplier(float speed) { return 1f + .1f * Bonus(speed); }
        internal static float TickRateMultiplier(float speed) { return 1f + .2f * Bonus(speed); }
    }
}
