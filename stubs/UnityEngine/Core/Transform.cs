// Stand-in for the Unity engine: UnityEngine.Transform (hierarchy, local/world position, rotation and scale).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;

        // World cache; a dirty node always has dirty descendants.
        [NonSerialized] bool m_Dirty = true;
        [NonSerialized] Matrix4x4 m_LocalToWorld;
        [NonSerialized] Quaternion m_WorldRotation;

        protected Transform() { }

        void SetDirty()
        {
            if (m_Dirty) return;
            m_Dirty = true;
            for (int i = 0; i < m_Children.Count; i++) m_Children[i].SetDirty();
        }

        void Refresh()
        {
            if (!m_Dirty) return;
            var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null)
            {
                m_LocalToWorld = local;
                m_WorldRotation = m_LocalRotation;
            }
            else
            {
                m_Parent.Refresh();
                m_LocalToWorld = m_Parent.m_LocalToWorld * local;
                m_WorldRotation = m_Parent.m_WorldRotation * m_LocalRotation;
            }
            m_Dirty = false;
        }

        // ---- Local ----

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set { m_LocalPosition = value; SetDirtyForce(); }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set { m_LocalRotation = Quaternion.Normalize(value); SetDirtyForce(); }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set { m_LocalScale = value; SetDirtyForce(); }
        }

        void SetDirtyForce()
        {
            m_Dirty = false;
            SetDirty();
        }

        // ---- World ----

        public Vector3 position
        {
            get { Refresh(); return new Vector3(m_LocalToWorld.m03, m_LocalToWorld.m13, m_LocalToWorld.m23); }
            set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get { Refresh(); return m_WorldRotation; }
            set => localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                Refresh();
                // Scale left after removing the world rotation from the world rotation-scale matrix.
                var rs = m_LocalToWorld;
                var rInv = Matrix4x4.Rotate(Quaternion.Inverse(m_WorldRotation));
                var s = rInv * rs;
                return new Vector3(s.m00, s.m11, s.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix { get { Refresh(); return m_LocalToWorld; } }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- Hierarchy ----

        public Transform parent
        {
            get => m_Parent;
            set => SetParent(value, true);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            if (p != null && (p == this || p.IsChildOf(this)))
            {
                Debug.LogError("Cannot make a transform a child of itself or its descendants.");
                return;
            }
            Vector3 worldPos = default, worldScale = default;
            Quaternion worldRot = default;
            if (worldPositionStays)
            {
                worldPos = position;
                worldRot = rotation;
                worldScale = lossyScale;
            }
            bool wasActive = m_GameObject.activeInHierarchy;
            if (m_Parent != null) RemoveRef(m_Parent.m_Children, this);
            m_Parent = p;
            p?.m_Children.Add(this);
            if (worldPositionStays)
            {
                if (p == null)
                {
                    m_LocalRotation = worldRot;
                    m_LocalPosition = worldPos;
                    m_LocalScale = worldScale;
                }
                else
                {
                    m_LocalRotation = Quaternion.Normalize(Quaternion.Inverse(p.rotation) * worldRot);
                    m_LocalPosition = p.InverseTransformPoint(worldPos);
                    Vector3 ps = p.lossyScale;
                    m_LocalScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
                }
            }
            SetDirtyForce();
            bool nowActive = m_GameObject.activeInHierarchy;
            if (wasActive != nowActive) Activation.HierarchyChanged(this, nowActive);
        }

        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? a : a / b;

        internal void DetachFromParent()
        {
            if (m_Parent != null) RemoveRef(m_Parent.m_Children, this);
            m_Parent = null;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_Parent)
                if (t == parent) return true;
            return false;
        }

        /// <summary>Finds a child by name, or by a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in current.m_Children)
                    if (c.m_GameObject.m_Name == part) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>
        /// Enumerates a copy of the child list taken when GetEnumerator is called, so children
        /// added, removed or reparented during a foreach are not seen. Unity's enumerator instead
        /// reads the live child list by index at each step.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

        // ---- Clone support ----

        internal void CopyLocalFrom(Transform source)
        {
            m_LocalPosition = source.m_LocalPosition;
            m_LocalRotation = source.m_LocalRotation;
            m_LocalScale = source.m_LocalScale;
            SetDirtyForce();
        }

        internal void AttachClone(Transform p)
        {
            m_Parent = p;
            p?.m_Children.Add(this);
            SetDirtyForce();
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }
}
