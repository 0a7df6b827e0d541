// Stands in for the game's code: the balance that holds a unit's body up, turns it, keeps its parts together and
// swings its melee weapon.
using System;
using System.Collections.Generic;
using Landfall.TABS.AI;
using Landfall.TABS.Things.Health;
using Pathfinding;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Each physics step: finds the ground under the main rig, holds the rig at standing (or flight) height, turns it
    /// toward where the AI faces, and drives every other rig toward its place relative to the rig it hangs on (the
    /// hip, or a hand for held weapons). While the AI attacks, the right hand swings. A dead unit that can fall is let
    /// go (<see cref="DeathRagdoll"/>).
    /// </summary>
    public class StandingBalance : MonoBehaviour
    {
        [Serializable]
        public class Held
        {
            public Rigidbody rig;
            public Rigidbody hand;
        }

        /// <summary>Height of the main rig above the ground at size 1.</summary>
        public float standHeight = 1f;
        /// <summary>Turn speed in degrees per second.</summary>
        public float turnSpeed = 360f;
        /// <summary>Seconds between the starts of two melee swings, and the length of one swing.</summary>
        public float swingInterval = 1.1f;
        public float swingTime = 0.45f;
        /// <summary>Rigs that hang on a hand instead of the hip (weapons).</summary>
        public List<Held> held = new List<Held>();

        sealed class Part
        {
            public Rigidbody Rig;
            public int Anchor = -1;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 TargetPosition;
            public Quaternion TargetRotation;
        }

        Unit m_unit;
        RigidbodyHolder m_holder;
        Rigidbody m_main;
        readonly List<Part> m_parts = new List<Part>();
        int m_rightHand = -1;
        bool m_swings;
        bool m_released;
        float m_swingStart = float.NegativeInfinity;
        Vector3 m_lastPosition;

        void Start()
        {
            m_unit = GetComponent<Unit>();
            m_holder = GetComponent<RigidbodyHolder>();
            if (m_unit == null || m_unit.data == null || m_holder == null) return;
            m_main = m_unit.data.mainRig;
            if (m_main == null) return;
            m_swings = GetComponentInChildren<CollisionWeapon>() != null;
            m_lastPosition = m_main.position;

            var index = new Dictionary<Rigidbody, int>();
            var rigs = new List<Rigidbody>();
            foreach (Rigidbody rig in m_holder.AllRigs)
                if (rig != null && rig != m_main && !IsHeld(rig)) rigs.Add(rig);
            foreach (Held h in held)
                if (h.rig != null) rigs.Add(h.rig);
            foreach (Rigidbody rig in rigs)
            {
                Rigidbody anchorRig = HandOf(rig) ?? m_main;
                Transform anchor = anchorRig.transform;
                var part = new Part
                {
                    Rig = rig,
                    Anchor = anchorRig == m_main ? -1 : (index.TryGetValue(anchorRig, out int a) ? a : -1),
                    LocalPosition = Quaternion.Inverse(anchor.rotation) * (rig.transform.position - anchor.position),
                    LocalRotation = Quaternion.Inverse(anchor.rotation) * rig.transform.rotation
                };
                index[rig] = m_parts.Count;
                if (m_unit.data.rightHand != null && rig.transform == m_unit.data.rightHand) m_rightHand = m_parts.Count;
                m_parts.Add(part);
            }
        }

        bool IsHeld(Rigidbody rig) { foreach (Held h in held) if (h.rig == rig) return true; return false; }

        Rigidbody HandOf(Rigidbody rig) { foreach (Held h in held) if (h.rig == rig) return h.hand; return null; }

        void FixedUpdate()
        {
            if (m_main == null || m_unit == null) return;
            DataHandler data = m_unit.data;
            float dt = Time.fixedDeltaTime;
            float size = Mathf.Max(0.01f, transform.lossyScale.y);
            UnitFlight flight = GetComponent<UnitFlight>();
            bool flying = flight != null && flight.isActiveAndEnabled;

            float reach = (flying ? flight.flightHeight + 4f : standHeight * 1.6f) * size + 1f;
            bool ground = GroundProbe.Find(m_main.position, reach, out RaycastHit hit);
            Vector3 groundPoint = ground ? hit.point : m_main.position - Vector3.up * standHeight * size;
            data.groundPosition = groundPoint;
            data.groundMapPosition = new Vector3(groundPoint.x, 0f, groundPoint.z);
            data.isGrounded = ground && m_main.position.y - groundPoint.y <= standHeight * size * 1.3f;
            data.currentVelocity = m_main.velocity;
            data.lastPos = m_lastPosition;
            m_lastPosition = m_main.position;
            data.centerOfMass = CenterOfMass();
            data.centerOfMassWithoutY = new Vector3(data.centerOfMass.x, 0f, data.centerOfMass.z);

            if (data.Dead && data.canFall)
            {
                if (!m_released) { m_released = true; DeathRagdoll.Release(m_holder, data.healthHandler != null ? data.healthHandler.lastDirection : Vector3.zero); }
                return;
            }
            if (m_main.isKinematic) return;

            // Vertical hold: move toward the standing (or flight) height; gravity of this step is paid back.
            if (ground || flying)
            {
                float height = flying ? flight.flightHeight : standHeight * size;
                Vector3 v = m_main.velocity;
                float want = Mathf.Clamp((groundPoint.y + height - m_main.position.y) * 6f, -8f, 8f);
                v.y = Mathf.MoveTowards(v.y, want, 60f * dt) - Physics.gravity.y * dt;
                m_main.velocity = v;
            }

            // Turn (yaw only) toward where the AI faces.
            UnitAPI api = m_unit.api;
            Vector3 facing = api != null && api.Active && !data.Dead ? api.FacingDirection : Vector3.zero;
            facing.y = 0f;
            Quaternion yaw = Quaternion.Euler(0f, m_main.rotation.eulerAngles.y, 0f);
            if (facing.sqrMagnitude > 0.0001f) yaw = Quaternion.RotateTowards(yaw, Quaternion.LookRotation(facing), turnSpeed * dt);
            m_main.rotation = yaw;
            m_main.angularVelocity = Vector3.zero;

            if (m_swings && api != null && api.Attacking && !data.Dead && Time.time - m_swingStart >= swingInterval)
                m_swingStart = Time.time;
            DriveParts(dt, size);
        }

        void DriveParts(float dt, float size)
        {
            Vector3 gravityStep = Physics.gravity * dt;
            for (int i = 0; i < m_parts.Count; i++)
            {
                Part part = m_parts[i];
                if (part.Rig == null || part.Rig.isKinematic) continue;
                Vector3 anchorPosition; Quaternion anchorRotation; Vector3 anchorVelocity;
                if (part.Anchor < 0) { anchorPosition = m_main.position; anchorRotation = m_main.rotation; anchorVelocity = m_main.velocity; }
                else
                {
                    Part anchor = m_parts[part.Anchor];
                    anchorPosition = anchor.TargetPosition; anchorRotation = anchor.TargetRotation;
                    anchorVelocity = anchor.Rig != null ? anchor.Rig.velocity : m_main.velocity;
                }
                Vector3 local = part.LocalPosition;
                if (i == m_rightHand) local += SwingOffset(size);
                part.TargetPosition = anchorPosition + anchorRotation * local;
                part.TargetRotation = anchorRotation * part.LocalRotation;
                part.Rig.velocity = anchorVelocity + (part.TargetPosition - part.Rig.position) * (0.6f / dt) - gravityStep;
                part.Rig.rotation = part.TargetRotation;
                part.Rig.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>Hand offset during a swing: wind up back and up, strike forward, return.</summary>
        Vector3 SwingOffset(float size)
        {
            float t = (Time.time - m_swingStart) / swingTime;
            if (t < 0f || t >= 1f) return Vector3.zero;
            Vector3 windUp = new Vector3(0f, 0.45f, -0.45f) * size;
            Vector3 strike = new Vector3(0f, -0.1f, 0.75f) * size;
            if (t < 0.45f) return Vector3.Lerp(Vector3.zero, windUp, t / 0.45f);
            if (t < 0.7f) return Vector3.Lerp(windUp, strike, (t - 0.45f) / 0.25f);
            return Vector3.Lerp(strike, Vector3.zero, (t - 0.7f) / 0.3f);
        }

        Vector3 CenterOfMass()
        {
            Vector3 sum = Vector3.zero;
            float mass = 0f;
            foreach (Rigidbody rig in m_holder.AllRigs)
            {
                if (rig == null) continue;
                sum += rig.worldCenterOfMass * rig.mass;
                mass += rig.mass;
            }
            return mass > 0f ? sum / mass : m_main.worldCenterOfMass;
        }
    }
}
