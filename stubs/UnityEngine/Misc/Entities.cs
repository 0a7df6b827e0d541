// Stand-in for Unity's ECS package: Unity.Entities.Entity.
using System;

namespace Unity.Entities
{
    /// <summary>
    /// Two entities are equal when both Index and Version match, and the default value is
    /// Entity.Null.
    /// </summary>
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
