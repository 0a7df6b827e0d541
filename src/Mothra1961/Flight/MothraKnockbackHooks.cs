/*
 * Intercepts the game's projectile knockback. A hit on a living Mothra's main rigidbody is handed
 * to its flight controller, while every other target gets the stock force.
 */
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Mothra1961.Flight
{
    public static class MothraKnockbackHooks
    {
        static bool installed;

        public static void Install()
        {
            // Guards against patching the same method twice if Install is called again.
            if (installed)
            {
                return;
            }

            new Harmony("cynovo.kaiju.mothra1961.knockback").Patch(
                AccessTools.Method(typeof(ProjectileHit), "AddForceToTarget", new[] { typeof(Vector3), typeof(Rigidbody), typeof(float) }),
                new HarmonyMethod(typeof(MothraKnockbackHooks), "ProjectileForce"));
            installed = true;
        }

        static bool ProjectileForce(ProjectileHit __instance, Vector3 __0, Rigidbody __1, float __2)
        {
            if (__1 == null)
            {
                return true;
            }

            var flight = __1.GetComponentInParent<MothraFlightController>();
            // Returning true lets the original method push the body. This covers a child rigidbody
            // other than Body, an owner that Alive rejects, and a controller in the Dead state.
            if (flight == null || flight.Body != __1 || !MothraFlightController.Alive(flight.Owner) ||
                flight.State == FlightState.Dead)
            {
                return true;
            }

            flight.ResistProjectile(__instance, __0, __2);
            // Returning false skips the original force, so only ResistProjectile acts on the hit.
            return false;
        }
    }
}
