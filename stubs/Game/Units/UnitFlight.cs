// Stands in for the game's code: the flight components of flying units (Wings, Fly, BalloonBackPack).
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>Keeps a unit's body at <see cref="flightHeight"/> above the ground while enabled (read by its balance).</summary>
    public abstract class UnitFlight : MonoBehaviour
    {
        /// <summary>Height of the main rig above the ground, in metres.</summary>
        public float flightHeight = 14f;
    }

    /// <summary>Flight on wings.</summary>
    public class Wings : UnitFlight { }

    /// <summary>Flight without wings (floating).</summary>
    public class Fly : UnitFlight { }

    /// <summary>Flight under a balloon.</summary>
    public class BalloonBackPack : UnitFlight { }
}
