// Stands in for the game's code: the ground query units use to find what they stand on.
using UnityEngine;

namespace Pathfinding
{
    public static class GroundProbe
    {
        /// <summary>Placement markers (layers 23 and 24) are never ground.</summary>
        public const int GroundMask = ~((1 << 23) | (1 << 24));

        static readonly RaycastHit[] s_hits = new RaycastHit[32];

        /// <summary>
        /// Highest solid, non-unit collider straight below <paramref name="from"/> within <paramref name="distance"/>.
        /// </summary>
        public static bool Find(Vector3 from, float distance, out RaycastHit ground)
        {
            ground = default;
            int count = Physics.RaycastNonAlloc(from, Vector3.down, s_hits, distance, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = s_hits[i].collider;
                if (collider == null || collider.GetComponentInParent<Landfall.TABS.Unit>() != null) continue;
                if (s_hits[i].distance >= best) continue;
                best = s_hits[i].distance;
                ground = s_hits[i];
                found = true;
            }
            System.Array.Clear(s_hits, 0, count);
            return found;
        }
    }
}
