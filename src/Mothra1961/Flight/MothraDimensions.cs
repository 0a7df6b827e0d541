/*
 * Holds fixed size constants for the flight code and scales vectors by the shared factor, e.g.
 * (0,10,20) becomes (0,5.5,11).
 */
using UnityEngine;

namespace Mothra1961.Flight
{
    public static class MothraDimensions
    {
        public const float Scale = .55f;
        public const float RestingHeight = 14.3f;
        public const float Wingspan = 128.54198f;
        public static readonly Vector3 MouthRest = new Vector3(0,10,20);
        public static Vector3 Scaled(Vector3 value)=>value*Scale;
    }
}
