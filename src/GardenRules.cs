/*
 * Plain arithmetic for the garden's health cost, root length and active window.
 */
using System;

namespace GardenOfSacrifice
{
    internal static class GardenRules
    {
        internal static float Cost(float damage, float reduction)
        { return Math.Max(0f, damage) * (1f - Math.Max(0f, Math.Min(1f, reduction))); }
        /// <summary>
        /// Root is capped at 80% of the interval and at the remaining time: with a 0.75 s interval
        /// it never exceeds 0.6 s.
        /// </summary>
        internal static float Root(float duration, float bossDuration, bool boss, float interval, float remaining)
        { return Math.Max(0f, Math.Min(remaining, Math.Min(interval * .8f, boss ? Math.Min(duration, bossDuration) : duration))); }
        internal static bool Active(float age, float opening, float duration, bool ended)
        { return !ended && age >= opening && age < opening + duration; }
    }
}
