// Stands in for the game's code: the movement input a unit's controller writes each step.
using UnityEngine;

namespace Landfall.TABS.AI.Inputs
{
    [System.Serializable]
    public class UnitInput
    {
        /// <summary>Wanted movement in the unit's own frame (z forward), each axis in -1..1.</summary>
        public Vector3 inputDirection;
    }
}
