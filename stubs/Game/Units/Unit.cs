// Stands in for the game's code: the Unit component at the root of every spawned unit.
using System;
using System.Collections.Generic;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Where a unit's placement box sits relative to its root, and how large it is (at size 1).</summary>
    [Serializable]
    public class PlacementSquare
    {
        public Vector3 Offset;
        public Vector3 Size = new Vector3(1f, 2f, 1f);
    }

    /// <summary>
    /// The unit itself: its data, side, blueprint and AI handle. Spawned by <see cref="UnitBlueprint.Spawn"/>, which
    /// also enters it into the team system.
    /// </summary>
    public class Unit : MonoBehaviour
    {
        public DataHandler data;
        public UnitAPI api;
        public UnitBlueprint unitBlueprint;
        public Team Team;
        public bool dead;
        public PlacementSquare PlacementSquare = new PlacementSquare();

        /// <summary>
        /// Set by the unit's movement each step together with <see cref="pridictedPos"/> (where the main rig will be
        /// half a second on); ranged attackers lead their aim by it while it is set.
        /// </summary>
        public bool hasPridictedPos;
        public Vector3 pridictedPos;

        TeamSystem m_teamSystem;
        readonly List<Renderer> m_showHideRenderers = new List<Renderer>();

        internal void EnterTeamSystem(TeamSystem system)
        {
            m_teamSystem = system;
            system.AddUnit(this);
        }

        /// <summary>Adds renderers to the set shown and hidden with the unit; <paramref name="hidden"/> is their state now.</summary>
        public void AddRenderersToShowHide(Renderer[] renderers, bool hidden)
        {
            if (renderers == null) return;
            foreach (Renderer renderer in renderers)
            {
                if (renderer == null || m_showHideRenderers.Contains(renderer)) continue;
                m_showHideRenderers.Add(renderer);
                renderer.enabled = !hidden;
            }
        }

        void OnDestroy()
        {
            if (m_teamSystem != null) m_teamSystem.RemoveUnit(this);
        }
    }
}
