/*
 * Static helpers that read a unit's height and flying state through ShodaiCombatTargets.Info, and
 * give its position from the main rig when it has one, or from its transform otherwise.
 */
using UnityEngine;
using Landfall.TABS;

namespace ShodaiGoji1954.ValdaLor
{
    public static class AirTargets
    {
        public const float MinimumAirHeight = 10f;

        public static bool HeightAboveGround(Unit unit, out float height)
        {
            height = 0f;
            if (unit == null || unit.data == null) return false;
            bool flying;
            ShodaiCombatTargets.Info(unit).AirState(out height, out flying);
            // A negative height counts as unknown: the method resets height to 0 and reports
            // failure.
            if (height >= 0f) return true;
            height = 0f;
            return false;
        }

        public static bool IsFlying(Unit unit)
        {
            if (unit == null || unit.data == null) return false;
            float height; bool flying;
            ShodaiCombatTargets.Info(unit).AirState(out height, out flying);
            return flying;
        }

        public static Vector3 Position(Unit unit)
        {
            return unit.data != null && unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
        }
    }
}
