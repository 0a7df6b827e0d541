// Stands in for the game's code: UnitAPI, the handle through which the AI steers a unit and aims its attacks.
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Components;
using Landfall.TABS.Multiplayer;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.AI
{
    /// <summary>
    /// What the AI wants of the unit: target, direction, throttle, facing and attack aim. Movement, balance and
    /// weapons read it. An inactive API (<see cref="SetActive"/>) is skipped by the AI and moves nothing.
    /// </summary>
    public class UnitAPI : MonoBehaviour
    {
        /// <summary>Attack and preferred range in metres at size 1.</summary>
        public float AttackRange = 2f;
        public float PreferredRange = 1.2f;
        public UnitControl Control = UnitControl.Local;

        bool m_active = true;
        Unit m_unit;
        Transform m_rightWeapon;
        bool m_ranged;

        public Entity TargetEntity { get; private set; }
        public DataHandler Target { get; private set; }
        public float TargetDistance { get; private set; }
        public bool SeesTarget { get; private set; }
        public Vector3 MoveDirection { get; private set; }
        public float Throttle { get; private set; }
        public Vector3 FacingDirection { get; private set; }
        public bool Attacking { get; private set; }
        public DataHandler AttackTarget { get; private set; }
        public Vector3 AttackPosition { get; private set; }

        public bool Active => m_active;
        public bool IsRemotelyControlled => Control == UnitControl.Remote;
        public bool IsPossessed => Control == UnitControl.Possessed;
        public bool IsRangedUnit => m_ranged;

        /// <summary>Ranges scaled by the unit's size.</summary>
        public Range Range
        {
            get
            {
                float size = transform.lossyScale.y;
                return new Range(AttackRange * size, PreferredRange * size);
            }
        }

        void Awake()
        {
            m_unit = GetComponent<Unit>();
            RangeWeapon ranged = GetComponentInChildren<RangeWeapon>(true);
            m_ranged = ranged != null;
            Component right = ranged != null ? (Component)ranged : GetComponentInChildren<CollisionWeapon>(true);
            m_rightWeapon = right != null ? right.transform : null;
        }

        public void SetActive(bool active)
        {
            m_active = active;
            if (!active) ClearTarget();
        }

        public Vector3 GetRightWeaponPosition()
        {
            if (m_rightWeapon != null) return m_rightWeapon.position;
            DataHandler data = m_unit != null ? m_unit.data : null;
            if (data != null && data.rightHand != null) return data.rightHand.position;
            return data != null && data.mainRig != null ? data.mainRig.position : transform.position;
        }

        /// <summary>Takes the AI's current target and what it measured of it.</summary>
        public void UpdateTarget(Entity entity, DataHandler target, float distance, bool sees)
        {
            TargetEntity = entity;
            Target = target;
            TargetDistance = distance;
            SeesTarget = sees;
            if (m_unit != null && m_unit.data != null)
            {
                m_unit.data.targetData = target;
                m_unit.data.targetMainRig = target != null ? target.mainRig : null;
            }
        }

        /// <summary>Takes the AI's steering: a world direction and a speed in the unit's frame (z = forward share).</summary>
        public void Steer(Vector3 direction, Vector3 velocity)
        {
            direction.y = 0f;
            MoveDirection = direction;
            Throttle = Mathf.Clamp01(velocity.z);
            if (direction.sqrMagnitude > 0.0001f) FacingDirection = direction;
        }

        /// <summary>Aims the unit's attacks at <paramref name="target"/>'s torso (led by its predicted motion for ranged units).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAttackTarget(DataHandler target)
        {
            if (target == null)
            {
                StopAttack();
                return;
            }
            Vector3 aim = target.torso.position;
            Unit targetUnit = target.unit;
            if (m_ranged && targetUnit != null && targetUnit.hasPridictedPos && target.mainRig != null)
                aim += targetUnit.pridictedPos - target.mainRig.position;
            AttackTarget = target;
            AttackPosition = aim;
            Attacking = true;
            Vector3 toward = aim - transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.0001f) FacingDirection = toward.normalized;
        }

        public void StopAttack()
        {
            Attacking = false;
            AttackTarget = null;
        }

        /// <summary>Drops target, steering and attack.</summary>
        public void ClearTarget()
        {
            UpdateTarget(Entity.Null, null, 0f, false);
            MoveDirection = Vector3.zero;
            Throttle = 0f;
            StopAttack();
        }
    }
}
