/*
 * Larva skill phases in one enum, grouped as silk, rush and basic sequences, and three plain field
 * structs: fiber motion parameters, a collider with a point and normal, and a collider-bound fiber
 * with radius and birth time.
 */
using UnityEngine;

namespace MothraLarva1961
{
    public enum LarvaSkill
    {
        None, SilkWindup, SilkSpray, SilkRecover, Dead,
        RushPrepare, RushCharge, RushAccelerate, RushDrive, RushImpact, RushCoast, RushRecover,
        BasicWindup, BasicStrike, BasicRecover
    }

    internal struct StreamFiber { internal float Speed, Radius, Spread, Phase, Delay, Front, Tail; }
    internal struct SurfaceImpact { internal Collider Surface; internal Vector3 LocalPoint, LocalNormal; }
    internal struct WrapFiber { internal Collider Surface; internal float Radius, Born; }
}
