// Stands in for the game's code: the AI's team system, which enters every spawned unit as an entity.
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace Landfall.TABS.AI.Systems
{
    /// <summary>
    /// Every unit of the battle as an entity, with its data and the main rig recorded when it was entered (units that
    /// change their main rig later write the new one into <c>Units</c> themselves).
    /// </summary>
    public class TeamSystem
    {
        public struct UnitEntry
        {
            public Unit Unit;
            public DataHandler UnitData;
            public Rigidbody MainRig;
        }

        readonly Dictionary<Entity, UnitEntry> Units = new Dictionary<Entity, UnitEntry>();
        readonly Dictionary<Unit, Entity> m_entities = new Dictionary<Unit, Entity>();
        readonly List<Entity> m_order = new List<Entity>();
        int m_nextIndex = 1;

        public Entity AddUnit(Unit unit)
        {
            if (m_entities.TryGetValue(unit, out Entity known)) return known;
            var entity = new Entity { Index = m_nextIndex++, Version = 1 };
            Units[entity] = new UnitEntry
            {
                Unit = unit,
                UnitData = unit.data,
                MainRig = unit.data != null ? unit.data.mainRig : null
            };
            m_entities[unit] = entity;
            m_order.Add(entity);
            return entity;
        }

        public void RemoveUnit(Unit unit)
        {
            if (!m_entities.TryGetValue(unit, out Entity entity)) return;
            m_entities.Remove(unit);
            Units.Remove(entity);
            m_order.Remove(entity);
        }

        /// <summary>The entities in the order they were entered (a copy).</summary>
        public List<Entity> GetEntities() => new List<Entity>(m_order);

        public Unit GetUnit(Entity entity) => Units.TryGetValue(entity, out UnitEntry entry) ? entry.Unit : null;

        public DataHandler GetDataHandler(Entity entity)
        {
            if (!Units.TryGetValue(entity, out UnitEntry entry) || entry.UnitData == null) return null;
            return entry.UnitData;
        }

        /// <summary>The recorded main rig, or the unit's current one when the recorded rig is gone.</summary>
        public Rigidbody GetMainRig(Entity entity)
        {
            if (!Units.TryGetValue(entity, out UnitEntry entry)) return null;
            if (entry.MainRig != null) return entry.MainRig;
            return entry.UnitData != null ? entry.UnitData.mainRig : null;
        }

        public List<Unit> GetAllUnits()
        {
            var all = new List<Unit>();
            foreach (Entity entity in m_order)
            {
                Unit unit = Units[entity].Unit;
                if (unit != null) all.Add(unit);
            }
            return all;
        }

        public List<Unit> GetTeamUnits(Team team)
        {
            var units = new List<Unit>();
            foreach (Entity entity in m_order)
            {
                Unit unit = Units[entity].Unit;
                if (unit != null && unit.Team == team) units.Add(unit);
            }
            return units;
        }
    }
}
