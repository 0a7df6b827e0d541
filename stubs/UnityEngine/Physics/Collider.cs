// Stand-in for the Unity engine's physics: UnityEngine.Collider and the Box, Sphere, Capsule and Mesh colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        bool m_Enabled = true;
        bool m_IsTrigger;
        float m_ContactOffset = Physics.defaultContactOffset;
        PhysicMaterial m_Material;

        // Physics-world state: registration, the world shape as of the last sync, the body it belonged to then.
        [NonSerialized] internal Collider m_Self;
        [NonSerialized] internal int m_Serial;
        [NonSerialized] internal int m_Stamp;
        [NonSerialized] internal bool m_HasShape;
        [NonSerialized] internal PhysicsShape m_Shape;
        [NonSerialized] internal Rigidbody m_Body;
        [NonSerialized] internal int m_BodyStamp;
        [NonSerialized] internal HashSet<Collider> m_Ignored;

        internal override void OnAddedToGameObject() => PhysicsWorld.Add(this);
        internal override void OnRemovedFromGameObject() => PhysicsWorld.Remove(this);

        public bool enabled
        {
            get => m_Enabled;
            set { m_Enabled = value; Changed(); }
        }

        public bool isTrigger
        {
            get => m_IsTrigger;
            set => m_IsTrigger = value;
        }

        public float contactOffset
        {
            get => m_ContactOffset;
            set => m_ContactOffset = Mathf.Max(value, 1e-5f);
        }

        public PhysicMaterial sharedMaterial
        {
            get => m_Material;
            set => m_Material = value;
        }

        /// <summary>The Rigidbody on this GameObject or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => PhysicsWorld.FindBody(transform);

        /// <summary>World-space bounds of the collider (empty when it is disabled or inactive).</summary>
        public Bounds bounds =>
            m_Enabled && gameObject.activeInHierarchy && ComputeShape(out var s) ? s.WorldBounds : new Bounds(Vector3.zero, Vector3.zero);

        /// <summary>The point on the collider nearest to position (position itself when it lies inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => ComputeShape(out var s) ? s.ClosestPoint(position) : position;

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default(RaycastHit);
            if (!m_Enabled || !gameObject.activeInHierarchy || !ComputeShape(out var s)) return false;
            if (!PhysicsGeometry.Raycast(s, ray.origin, ray.direction, maxDistance, out float distance, out var normal)) return false;
            hitInfo = new RaycastHit(this, ray.origin + ray.direction * distance, normal, distance);
            return true;
        }

        /// <summary>Marks the world shape stale after a change of the collider itself.</summary>
        internal void Changed() => m_Stamp = 0;

        /// <summary>The world shape from the Transform as it is now; false when the collider has no shape.</summary>
        internal virtual bool ComputeShape(out PhysicsShape shape)
        {
            shape = default(PhysicsShape);
            return false;
        }

        /// <summary>Brings the world shape up to the last sync; false when the collider has no shape.</summary>
        internal bool Refresh()
        {
            if (m_BodyStamp != PhysicsWorld.s_BodyStamp)
            {
                m_BodyStamp = PhysicsWorld.s_BodyStamp;
                m_Body = PhysicsWorld.FindBody(transform);
            }
            if (m_Stamp == PhysicsWorld.s_Stamp) return m_HasShape;
            m_Stamp = PhysicsWorld.s_Stamp;
            m_HasShape = transform != null && ComputeShape(out m_Shape);
            return m_HasShape;
        }

        /// <summary>Largest absolute component of the scale, used for radii.</summary>
        internal static float MaxAbs(float a, float b) => Math.Max(Math.Abs(a), Math.Abs(b));

        /// <summary>The Transform's world matrix and the size of its scale along each local axis.</summary>
        internal static Matrix4x4 World(Transform t, out Vector3 scale)
        {
            var m = t.localToWorldMatrix;
            scale = new Vector3(
                (float)Math.Sqrt(m.m00 * m.m00 + m.m10 * m.m10 + m.m20 * m.m20),
                (float)Math.Sqrt(m.m01 * m.m01 + m.m11 * m.m11 + m.m21 * m.m21),
                (float)Math.Sqrt(m.m02 * m.m02 + m.m12 * m.m12 + m.m22 * m.m22));
            return m;
        }
    }

    public class BoxCollider : Collider
    {
        Vector3 m_Center;
        Vector3 m_Size = Vector3.one;

        public Vector3 center { get => m_Center; set { m_Center = value; Changed(); } }
        public Vector3 size { get => m_Size; set { m_Size = value; Changed(); } }

        internal override bool ComputeShape(out PhysicsShape shape)
        {
            var t = transform;
            var m = World(t, out var scale);
            shape = PhysicsShape.Box(m.MultiplyPoint3x4(m_Center), t.rotation, Vector3.Scale(m_Size, scale) * 0.5f);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;

        public Vector3 center { get => m_Center; set { m_Center = value; Changed(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Changed(); } }

        internal override bool ComputeShape(out PhysicsShape shape)
        {
            var m = World(transform, out var s);
            var c = m.MultiplyPoint3x4(m_Center);
            shape = PhysicsShape.Round(c, c, m_Radius * MaxAbs(s.x, MaxAbs(s.y, s.z)));
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        Vector3 m_Center;
        float m_Radius = 0.5f;
        float m_Height = 2f;
        int m_Direction = 1;

        public Vector3 center { get => m_Center; set { m_Center = value; Changed(); } }
        public float radius { get => m_Radius; set { m_Radius = value; Changed(); } }
        public float height { get => m_Height; set { m_Height = value; Changed(); } }

        /// <summary>The axis of the capsule: 0 = X, 1 = Y, 2 = Z (local).</summary>
        public int direction { get => m_Direction; set { m_Direction = value; Changed(); } }

        internal override bool ComputeShape(out PhysicsShape shape)
        {
            var t = transform;
            var m = World(t, out var s);
            int axis = Mathf.Clamp(m_Direction, 0, 2);
            float along = Math.Abs(s[axis]);
            float across = MaxAbs(s[(axis + 1) % 3], s[(axis + 2) % 3]);
            float r = Math.Abs(m_Radius) * across;
            float half = Math.Max(Math.Abs(m_Height) * along * 0.5f - r, 0f);
            var dir = t.rotation * (axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward);
            var c = m.MultiplyPoint3x4(m_Center);
            shape = PhysicsShape.Round(c - dir * half, c + dir * half, r);
            return true;
        }
    }

    /// <summary>A mesh collider; its shape is the oriented box of the mesh bounds (plain stand-in for the triangles).</summary>
    public class MeshCollider : Collider
    {
        Mesh m_Mesh;
        bool m_Convex;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; Changed(); } }
        public bool convex { get => m_Convex; set => m_Convex = value; }

        internal override bool ComputeShape(out PhysicsShape shape)
        {
            if (m_Mesh == null)
            {
                shape = default(PhysicsShape);
                return false;
            }
            var t = transform;
            var m = World(t, out var scale);
            var b = m_Mesh.bounds;
            shape = PhysicsShape.Box(m.MultiplyPoint3x4(b.center), t.rotation, Vector3.Scale(b.extents, scale));
            return true;
        }
    }
}
