// Stand-in for Unity's ECS and math packages: Unity.Entities.Entity and Unity.Mathematics.float3.
using System;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => new Entity();

        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public override string ToString() => Equals(Null) ? "Entity.Null" : "Entity(" + Index + ":" + Version + ")";
    }
}

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => "float3(" + x + "f, " + y + "f, " + z + "f)";
    }
}
