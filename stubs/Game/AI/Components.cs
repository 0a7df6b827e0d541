// Stands in for the game's code: the AI's per-unit component data (target measurements, steering, sight, ranges).
using UnityEngine;
using Unity.Entities;

namespace Landfall.TABS.AI.Components
{
    /// <summary>How far the unit's target is, and whether it is within attack and preferred range (1 = yes).</summary>
    public struct TargetData
    {
        public float DistanceToTarget;
        public int TargetInAttackRange;
        public int TargetInPreferredRange;

        public TargetData(Vector3 from, Vector3 to, Range range)
        {
            DistanceToTarget = Vector3.Distance(from, to);
            TargetInAttackRange = DistanceToTarget <= range.AttackRange ? 1 : 0;
            TargetInPreferredRange = DistanceToTarget <= range.PreferredRange ? 1 : 0;
        }
    }

    /// <summary>World direction the unit wants to go (flat, unit length).</summary>
    public struct Direction
    {
        public Vector3 Value;

        public Direction(Vector3 toward)
        {
            toward.y = 0f;
            Value = toward.sqrMagnitude > 0.0001f ? toward.normalized : Vector3.zero;
        }
    }

    /// <summary>Wanted speed in the unit's own frame as a share of its top speed (z forward, 0..1).</summary>
    public struct Velocity
    {
        public Vector3 Value;

        public Velocity(Vector3 value) { Value = value; }
    }

    /// <summary>1 when nothing solid stands between the unit and its target.</summary>
    public struct CanSeeTarget
    {
        public int CanSee;

        public CanSeeTarget(int canSee) { CanSee = canSee; }
    }

    /// <summary>Distances (m) within which the unit attacks, and within which it stops closing in.</summary>
    public struct Range
    {
        public float AttackRange;
        public float PreferredRange;

        public Range(float attackRange, float preferredRange)
        {
            AttackRange = attackRange;
            PreferredRange = preferredRange;
        }
    }
}

namespace Landfall.TABS.AI.Components.Tags
{
    /// <summary>The entity a unit has chosen to fight (<see cref="Entity.Null"/> when none).</summary>
    public struct HasTargetTag
    {
        public Entity Target;

        public HasTargetTag(Entity target) { Target = target; }
    }
}
