// Stand-in for the Unity engine's physics: RaycastHit, ContactPoint and Collision (what queries and collision
// messages report).
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        Collider m_Collider;
        Vector3 m_Point;
        Vector3 m_Normal;
        float m_Distance;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Collider collider => m_Collider;
        public Rigidbody rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;

        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
    }

    public struct ContactPoint
    {
        Vector3 m_Point;
        Vector3 m_Normal;
        Collider m_ThisCollider;
        Collider m_OtherCollider;
        float m_Separation;

        internal ContactPoint(Vector3 point, Vector3 normal, Collider thisCollider, Collider otherCollider, float separation)
        {
            m_Point = point;
            m_Normal = normal;
            m_ThisCollider = thisCollider;
            m_OtherCollider = otherCollider;
            m_Separation = separation;
        }

        public Vector3 point => m_Point;

        public Collider thisCollider => m_ThisCollider;
        public Collider otherCollider => m_OtherCollider;
    }

    /// <summary>What one side of a touching pair of colliders is told in OnCollisionEnter/Stay/Exit.</summary>
    public class Collision
    {
        readonly Collider m_Collider;
        readonly Rigidbody m_Rigidbody;
        readonly Vector3 m_RelativeVelocity;
        readonly Vector3 m_Impulse;
        readonly ContactPoint[] m_Contacts;

        internal Collision(Collider other, Rigidbody otherBody, Vector3 relativeVelocity, Vector3 impulse, ContactPoint[] contacts)
        {
            m_Collider = other;
            m_Rigidbody = otherBody;
            m_RelativeVelocity = relativeVelocity;
            m_Impulse = impulse;
            m_Contacts = contacts ?? new ContactPoint[0];
        }

        /// <summary>The other collider.</summary>
        public Collider collider => m_Collider;

        /// <summary>The other collider's rigidbody (null for a static collider).</summary>
        public Rigidbody rigidbody => m_Rigidbody;

        /// <summary>Velocity of the other side relative to this one at the contact.</summary>
        public Vector3 relativeVelocity => m_RelativeVelocity;

        public int contactCount => m_Contacts.Length;

        public ContactPoint GetContact(int index)
        {
            if (index < 0 || index >= m_Contacts.Length)
                throw new ArgumentOutOfRangeException(nameof(index), "Cannot get contact at index " + index + ". There are " + m_Contacts.Length + " contact(s).");
            return m_Contacts[index];
        }

        /// <summary>Copies as many contacts as fit into the array and returns how many were copied.</summary>
        public int GetContacts(ContactPoint[] contacts)
        {
            if (contacts == null) throw new ArgumentNullException(nameof(contacts));
            int n = Math.Min(contacts.Length, m_Contacts.Length);
            Array.Copy(m_Contacts, contacts, n);
            return n;
        }
    }
}
