// Stands in for the game's code: the AI system that picks each unit's target and hands its measurements, steering
// and attack aim to the unit's UnitAPI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>
    /// Once per physics step, for every unit whose API is active: keeps or picks its target (the nearest live enemy,
    /// looked at again every <see cref="RetargetSeconds"/>), measures distance, direction and sight to the target's
    /// main rig, and passes steering and the attack to the unit. Units within preferred range stop closing in.
    /// </summary>
    public class UnitECSToMonoSyncSystem
    {
        public const float RetargetSeconds = 0.5f;
        /// <summary>Placement markers (layers 23 and 24) never block sight.</summary>
        const int SightMask = ~((1 << 23) | (1 << 24));

        readonly TeamSystem m_teamSystem;
        readonly Dictionary<Entity, float> m_retargetAt = new Dictionary<Entity, float>();
        readonly RaycastHit[] m_sightHits = new RaycastHit[32];

        public UnitECSToMonoSyncSystem(TeamSystem teamSystem) { m_teamSystem = teamSystem; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate()
        {
            List<Entity> entities = m_teamSystem.GetEntities();
            for (int i = 0; i < entities.Count; i++)
            {
                Entity entity = entities[i];
                Unit unit = m_teamSystem.GetUnit(entity);
                if (unit == null || unit.dead) continue;
                UnitAPI api = unit.api;
                if (api == null || !api.isActiveAndEnabled || !api.Active || api.IsRemotelyControlled || api.IsPossessed) continue;
                Rigidbody own = m_teamSystem.GetMainRig(entity);
                if (own == null) continue;

                HasTargetTag tag = new HasTargetTag(SelectTarget(entity, unit, api, own.position));
                DataHandler target = m_teamSystem.GetDataHandler(tag.Target);
                Rigidbody targetRig = m_teamSystem.GetMainRig(tag.Target);
                if (target == null || targetRig == null)
                {
                    api.ClearTarget();
                    continue;
                }
                Range range = api.Range;
                TargetData targetData = new TargetData(own.position, targetRig.position, range);
                Direction direction = new Direction(targetRig.position - own.position);
                Velocity velocity = new Velocity(Vector3.forward);
                CanSeeTarget sight = new CanSeeTarget(Sees(unit, own.position, target, targetRig) ? 1 : 0);

                bool sees = sight.CanSee == 1;
                if (targetData.TargetInPreferredRange == 1) velocity.Value.z = 0f;

                api.UpdateTarget(tag.Target, target, targetData.DistanceToTarget, sight.CanSee == 1);
                api.Steer(direction.Value, velocity.Value);
                if (sees && targetData.TargetInAttackRange == 1) api.SetAttackTarget(target);
                else api.StopAttack();
            }
        }

        /// <summary>The current target while it lives and its time is not up, else the nearest live enemy.</summary>
        Entity SelectTarget(Entity self, Unit unit, UnitAPI api, Vector3 from)
        {
            Entity current = api.TargetEntity;
            if (current != Entity.Null && Alive(current) && m_retargetAt.TryGetValue(self, out float at) && Time.time < at)
                return current;
            m_retargetAt[self] = Time.time + RetargetSeconds;

            Entity best = Entity.Null;
            float bestDistance = float.PositiveInfinity;
            foreach (Entity other in m_teamSystem.GetEntities())
            {
                Unit candidate = m_teamSystem.GetUnit(other);
                if (candidate == null || candidate == unit || candidate.Team == unit.Team || !Alive(other)) continue;
                Rigidbody rig = m_teamSystem.GetMainRig(other);
                float distance = (rig.position - from).sqrMagnitude;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = other;
                }
            }
            return best;
        }

        bool Alive(Entity entity)
        {
            Unit unit = m_teamSystem.GetUnit(entity);
            DataHandler data = m_teamSystem.GetDataHandler(entity);
            return unit != null && unit.isActiveAndEnabled && !unit.dead && data != null && !data.Dead
                && m_teamSystem.GetMainRig(entity) != null;
        }

        /// <summary>True when no solid collider outside both units lies between the unit's head and the target's rig (its
        /// centre of mass: a rig whose pivot rests on the ground is still seen).</summary>
        bool Sees(Unit unit, Vector3 from, DataHandler target, Rigidbody targetRig)
        {
            if (unit.data.head != null) from = unit.data.head.position;
            Vector3 span = targetRig.worldCenterOfMass - from;
            float length = span.magnitude;
            if (length < 0.01f) return true;
            int count = Physics.RaycastNonAlloc(from, span / length, m_sightHits, length, SightMask, QueryTriggerInteraction.Ignore);
            bool clear = true;
            for (int i = 0; i < count && clear; i++)
            {
                Collider collider = m_sightHits[i].collider;
                if (collider == null) continue;
                Unit owner = collider.GetComponentInParent<Unit>();
                if (owner != null) continue;
                clear = false;
            }
            System.Array.Clear(m_sightHits, 0, count);
            return clear;
        }
    }
}
