/*
 * Tracks each special's cooldown as an absolute ready time keyed by kind. A kind must be
 * registered exactly once before Start or Remaining: Add throws on a duplicate and the indexer
 * throws on an unknown kind. Start sets ReadyAt to now plus the stored duration. A basic hit pulls
 * every pending clock earlier, and Reset makes all of them ready.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    public sealed class RodanSpecialCooldowns
    {
        private sealed class Clock
        {
            public readonly float Duration;
            /// <summary>
            /// Starts at 0, so a kind counts as ready until its first Start.
            /// </summary>
            public float ReadyAt;

            public Clock(float duration)
            {
                Duration = duration;
            }
        }

        private readonly Dictionary<RodanSpecialKind, Clock> clocks = new Dictionary<RodanSpecialKind, Clock>();

        internal void Register(RodanSpecialKind skill, float duration)
        {
            clocks.Add(skill, new Clock(duration * RodanSpecialSettings.EffectiveCooldownScale));
        }

        internal void RegisterFixed(RodanSpecialKind skill, float duration)
        {
            // Skips EffectiveCooldownScale and always halves, e.g. 20 becomes a 10-second clock.
            clocks.Add(skill, new Clock(duration * 0.5f));
        }

        public float Remaining(RodanSpecialKind skill, float now)
        {
            return Mathf.Max(0.0f, clocks[skill].ReadyAt - now);
        }

        internal void Start(RodanSpecialKind skill, float now)
        {
            Clock clock = clocks[skill];
            clock.ReadyAt = now + clock.Duration;
        }

        internal void ReduceAfterBasicHit(float now)
        {
            foreach (Clock clock in clocks.Values)
            {
                if (clock.ReadyAt > now)
                {
                    // The cut is a fraction of the full Duration rather than of the time left, so
                    // a nearly finished clock is clamped to now instead of going into the past.
                    clock.ReadyAt = Mathf.Max(now, clock.ReadyAt - clock.Duration * RodanSpecialSettings.BasicHitReduction);
                }
            }
        }

        internal void Reset()
        {
            foreach (Clock clock in clocks.Values)
            {
                clock.ReadyAt = 0.0f;
            }
        }
    }
}
