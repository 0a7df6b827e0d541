// Stand-in for the Unity engine: UnityEngine.Pose (a position with a rotation).
using System;

namespace UnityEngine
{
    /// <summary>
    /// Pairs a position with a rotation; equality uses both types' approximate == operators.
    /// </summary>
    [Serializable]
    public struct Pose : IEquatable<Pose>
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public bool Equals(Pose other) => position == other.position && rotation == other.rotation;
        public override bool Equals(object obj) => obj is Pose p && Equals(p);
        public override int GetHashCode() => position.GetHashCode() ^ (rotation.GetHashCode() << 1);
        public override string ToString() => "(" + position + ", " + rotation + ")";
    }
}
