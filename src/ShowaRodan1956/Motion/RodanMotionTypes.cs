/*
 * Enumerates Rodan's ground, flight, attack and dead movement states, and the four attack kinds
 * plus None.
 */
using UnityEngine;

namespace ShowaRodan1956.Motion
{
    public enum RodanState
    {
        GroundIdle, GroundWalk, GroundTurn, GroundAction,
        TakeOff, WingFlap, Glide, AirTurn, Accelerate,
        Dive, PullUp, Landing,
        BeakAttack, ClawAttack, WingAttack, FlybyAttack,
        Dead
    }

    public enum RodanAttackKind { None, Beak, Claw, Wing, Flyby }
}
