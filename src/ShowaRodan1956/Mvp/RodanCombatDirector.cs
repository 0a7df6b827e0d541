/*
 * Combat vocabulary for Rodan: combat states from search through recovery, death and special,
 * target classes, special move kinds, sound cues and lava dive phases, plus a plain struct
 * summarising one prey's class, compactness, bearing, distance, aim height and velocity.
 */
using System.Runtime.CompilerServices;
using Landfall.TABS;
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp
{
    public enum RodanCombatState
    {
        Search, Approach, Align, Prepare, Execute, Disengage, Reposition, HitRecovery, TargetLost, Dead,
        Special
    }

    public enum RodanTargetClass { Compact, Formation, GroundGiant, Airborne, FastGround }

    public enum RodanSpecialKind { Supersonic, Gale, LavaDive, Heatwave }

    public enum RodanSound { Beak, Claw, Wing, Flyby, Supersonic, Gale, Heatwave, LavaImpact }
    public enum RodanLavaPhase { Ready, Climb, Dive, PullUp }
    internal struct RodanPrey
    {
        public RodanTargetClass Class;public bool IsCompact;public float Bearing,Distance,AimRelativeHeight;public Vector3 Velocity;
    }
}
