// Stand-in for the Unity engine's physics: UnityEngine.Rigidbody (mass, velocities, forces, kinematic moves).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [DisallowMultipleComponent]
    public class Rigidbody : Component
    {
        float m_Mass = 1f;
        bool m_IsKinematic;
        bool m_UseGravity = true;
        float m_Drag;
        float m_AngularDrag = 0.05f;
        float m_MaxAngularVelocity = 7f;
        float m_MaxDepenetrationVelocity = 10f;
        bool m_DetectCollisions = true;
        Vector3 m_CenterOfMass;
        bool m_CenterOfMassSet;
        Vector3 m_InertiaTensor = Vector3.one;
        bool m_InertiaTensorSet;
        Quaternion m_InertiaTensorRotation = Quaternion.identity;

        // Simulation state (not copied to clones).
        [NonSerialized] internal Rigidbody m_Self;
        [NonSerialized] internal Vector3 m_Velocity, m_AngularVelocity;
        [NonSerialized] internal Vector3 m_Force, m_Acceleration, m_Impulse, m_VelocityChange;
        [NonSerialized] internal Vector3 m_Torque, m_AngularAcceleration, m_AngularImpulse, m_AngularVelocityChange;
        [NonSerialized] internal bool m_HasMoveRotation;
        [NonSerialized] internal Quaternion m_MoveRotation;
        [NonSerialized] internal int m_AutoStamp;
        [NonSerialized] internal Vector3 m_AutoCenter, m_AutoInertia;
        [NonSerialized] internal readonly List<Collider> m_Colliders = new List<Collider>();
        // Per-step scratch of the simulation.
        [NonSerialized] internal Vector3 m_StepPosition, m_StepOffset;
        [NonSerialized] internal Quaternion m_StepRotation;
        [NonSerialized] internal bool m_StepMoved;
        [NonSerialized] internal int m_StepDepth;

        internal override void OnAddedToGameObject() => PhysicsWorld.Add(this);
        internal override void OnRemovedFromGameObject() => PhysicsWorld.Remove(this);

        public float mass { get => m_Mass; set => m_Mass = Mathf.Max(value, 1e-7f); }
        public bool isKinematic { get => m_IsKinematic; set => m_IsKinematic = value; }
        public bool useGravity { get => m_UseGravity; set => m_UseGravity = value; }
        public float drag { get => m_Drag; set => m_Drag = Mathf.Max(value, 0f); }
        public float angularDrag { get => m_AngularDrag; set => m_AngularDrag = Mathf.Max(value, 0f); }
        public float maxAngularVelocity { get => m_MaxAngularVelocity; set => m_MaxAngularVelocity = Mathf.Max(value, 0f); }
        public float maxDepenetrationVelocity { get => m_MaxDepenetrationVelocity; set => m_MaxDepenetrationVelocity = Mathf.Max(value, 0f); }
        public bool detectCollisions { get => m_DetectCollisions; set => m_DetectCollisions = value; }
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;

        public Vector3 velocity { get => m_Velocity; set => m_Velocity = value; }
        public Vector3 angularVelocity { get => m_AngularVelocity; set => m_AngularVelocity = value; }

        /// <summary>World position of the body (its Transform); setting it moves the body at once.</summary>
        public Vector3 position
        {
            get => transform.position;
            set { transform.position = value; PhysicsWorld.BodyMoved(this); }
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set { transform.rotation = value; PhysicsWorld.BodyMoved(this); }
        }

        /// <summary>Centre of mass relative to the body's position, in its rotated (unscaled) frame. Unless set, it is
        /// the volume-weighted centre of the body's colliders.</summary>
        public Vector3 centerOfMass
        {
            get => m_CenterOfMassSet ? m_CenterOfMass : PhysicsWorld.AutoMassProperties(this).center;
            set { m_CenterOfMass = value; m_CenterOfMassSet = true; }
        }

        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;

        /// <summary>Diagonal inertia (in the inertiaTensorRotation frame). Unless set, that of the colliders' box.</summary>
        public Vector3 inertiaTensor
        {
            get => m_InertiaTensorSet ? m_InertiaTensor : PhysicsWorld.AutoMassProperties(this).inertia;
            set { m_InertiaTensor = value; m_InertiaTensorSet = true; }
        }

        public Quaternion inertiaTensorRotation
        {
            get => m_InertiaTensorRotation;
            set => m_InertiaTensorRotation = value;
        }

        public void MoveRotation(Quaternion rot)
        {
            m_MoveRotation = rot;
            m_HasMoveRotation = true;
        }

        /// <summary>Adds a force for the next simulation step (kinematic bodies ignore forces).</summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Force += force; break;
                case ForceMode.Acceleration: m_Acceleration += force; break;
                case ForceMode.Impulse: m_Impulse += force; break;
                case ForceMode.VelocityChange: m_VelocityChange += force; break;
            }
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_Torque += torque; break;
                case ForceMode.Acceleration: m_AngularAcceleration += torque; break;
                case ForceMode.Impulse: m_AngularImpulse += torque; break;
                case ForceMode.VelocityChange: m_AngularVelocityChange += torque; break;
            }
        }

        /// <summary>The force at a world point: the force itself plus the torque about the centre of mass.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (m_IsKinematic) return;
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
        }

        /// <summary>Sweeps every collider of the body along direction; one hit per collider met, nearest first.</summary>
        public RaycastHit[] SweepTestAll(Vector3 direction, float maxDistance = Mathf.Infinity,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            PhysicsWorld.SweepTestAll(this, direction, maxDistance, queryTriggerInteraction);

        internal bool IsDynamic => !m_IsKinematic;

        /// <summary>Velocity of the body at a world point (zero for kinematic bodies).</summary>
        internal Vector3 PointVelocity(Vector3 point)
        {
            if (m_IsKinematic) return Vector3.zero;
            return m_Velocity + Vector3.Cross(m_AngularVelocity, point - worldCenterOfMass);
        }
    }
}
