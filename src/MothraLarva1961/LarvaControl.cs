/*
 * Sends projectile pushes aimed at a larva's main body to the larva instead of the game's force
 * code, using a Harmony prefix on ProjectileHit.AddForceToTarget that calls ResistProjectile.
 * LarvaHitRouting keeps running counts of recorded melee contacts.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace MothraLarva1961
{
    public static class LarvaHitRouting
    {
        public static int NativeMeleeContacts { get; private set; }
        public static int SoftContactsAccepted { get; private set; }

        internal static void Record(float power)
        {
            NativeMeleeContacts++;
            if (power < 1f) SoftContactsAccepted++;
        }
    }

    public static class LarvaArmor
    {
        private static bool installed;
        public static void Install()
        {
            if (installed) return;
            Harmony harmony = new Harmony("cynovo.kaiju.mothralarva1961.armor");
            harmony.Patch(AccessTools.Method(typeof(ProjectileHit), "AddForceToTarget", new Type[] { typeof(Vector3), typeof(Rigidbody), typeof(float) }),
                new HarmonyMethod(typeof(LarvaArmor), "ProjectileForce"), null);
            installed = true;
        }

        /// <summary>
        /// Returning false skips the original push. Any other rigidbody gets true and the normal
        /// push, as does a larva that is not alive or whose skill is Dead.
        /// </summary>
        private static bool ProjectileForce(ProjectileHit __instance, Vector3 __0, Rigidbody __1, float __2)
        {
            if (__1 == null) return true;
            LarvaController larva = __1.GetComponentInParent<LarvaController>();
            if (larva == null || larva.Body != __1 || !LarvaRules.Alive(larva.Owner) ||
                larva.Skill == LarvaSkill.Dead) return true;
            larva.ResistProjectile(__instance, __0, __2);
            return false;
        }
    }
}
