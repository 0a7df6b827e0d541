// Stands in for the game's code: TeamHolder, which tells hits which side a collider (and its body) belongs to.
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// Side of the object it sits on. Weapons read it from the collider they hit: same-team hits are skipped, and
    /// knockback goes to <see cref="target"/> when it is set.
    /// </summary>
    public class TeamHolder : MonoBehaviour
    {
        public Team team;
        /// <summary>Copy the side of the unit above this object when it wakes.</summary>
        public bool getRootTeamOnAwake = true;
        /// <summary>Tint this object's renderers with the side's colour when it starts.</summary>
        public bool setTeamcolors = true;
        /// <summary>Body that takes the knockback of hits on this object's colliders.</summary>
        public Rigidbody target;
        /// <summary>Object that made this one (a unit or weapon).</summary>
        public GameObject spawner;

        public static readonly Color RedColor = new Color(0.8f, 0.2f, 0.18f, 1f);
        public static readonly Color BlueColor = new Color(0.2f, 0.35f, 0.85f, 1f);

        void Awake()
        {
            if (!getRootTeamOnAwake) return;
            Unit unit = GetComponentInParent<Unit>();
            if (unit != null) team = unit.Team;
        }

        void Start()
        {
            if (!setTeamcolors) return;
            Color color = team == Team.Red ? RedColor : BlueColor;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
                if (renderer.material != null) renderer.material.color = color;
        }

        /// <summary>Side of whatever owns <paramref name="collider"/>: its TeamHolder, else its unit. False when neither.</summary>
        public static bool TryGetTeam(Component collider, out Team team)
        {
            team = Team.Red;
            if (collider == null) return false;
            TeamHolder holder = collider.GetComponentInParent<TeamHolder>();
            if (holder != null) { team = holder.team; return true; }
            Unit unit = collider.GetComponentInParent<Unit>();
            if (unit != null) { team = unit.Team; return true; }
            return false;
        }
    }
}
