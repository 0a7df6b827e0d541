// Stands in for the game's code: content identifiers (DatabaseID) and the entity record every blueprint and faction
// carries (DatabaseEntity).
using System;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Identifier of a unit blueprint or faction in the content database; compares by value.</summary>
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int Value;

        public DatabaseID(int value) { Value = value; }

        public bool Equals(DatabaseID other) => Value == other.Value;
        public override bool Equals(object obj) => obj is DatabaseID other && Equals(other);
        public override int GetHashCode() => Value;
        public override string ToString() => Value.ToString();

        public static bool operator ==(DatabaseID a, DatabaseID b) => a.Value == b.Value;
        public static bool operator !=(DatabaseID a, DatabaseID b) => a.Value != b.Value;
    }

    /// <summary>Name, identifier and icon of a database entry.</summary>
    [Serializable]
    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public Sprite SpriteIcon;

        public DatabaseEntity() { }

        public DatabaseEntity(DatabaseEntity other)
        {
            if (other == null) return;
            Name = other.Name;
            GUID = other.GUID;
            SpriteIcon = other.SpriteIcon;
        }

        public Sprite GetSpriteIcon() => SpriteIcon;
    }
}
