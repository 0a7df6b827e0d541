/*
 * Flight-state and skill enums, plus a plain struct carrying one wind beat sample's angle, power,
 * phase, envelope and pulse.
 */
using UnityEngine;

namespace Mothra1961.Flight
{
    public enum FlightState { Placement, Takeoff, Cruise, Combat, Hover, Attacking, Landing, Grounded, Dead }

    public enum MothraSkill
    {
        None,
        Wind,
        DiveAlign, DiveStrike, DiveRecover, Basic
    }

    public struct WindBeatSample
    {
        public float Angle, DownPower, Phase, Envelope;
        public int Pulse;
    }
}
