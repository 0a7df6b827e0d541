/*
 * Answers height and flying queries for units by reading the air state from ShodaiCombatTargets,
 * and gives the position used for a unit: its main rig when present, otherwise its transform.
 */
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor
{
    public static class AirTargets
    {
        public const float MinimumAirHeight = 10f;

        public static bool HeightAboveGround(Unit unit, out float height)
        {
            height = 0; if (unit == null || unit.data == null) return false;
            bool sharedFlying;
            ShodaiCombatTargets.Info(unit).AirState(out height, out sharedFlying);
            // A negative height counts as no result: height is reset to 0 and false is returned.
            if (height >= 0f) return true;
            height = 0; return false;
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
