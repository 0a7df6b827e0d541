// Stands in for the optional third-party damage-number plugin ("DamageIndicator"), which floats a number over a unit
// for each hit it takes. Written from its caller src/Mothra1961/Flight/MothraWindFeedback.cs, which looks up the type
// DamageIndicator.TakeDamagePatch and its static void Prefix(HealthHandler, float), patches it and calls it itself.
// A Harmony prefix on HealthHandler.TakeDamage hands each hit to that Prefix; here a number is shown as a log line
// "DAMAGE_NUMBER <unit> <amount>" (no rendering in the stand-ins).
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DamageIndicator
{
    [BepInPlugin(Guid, "DamageIndicator", "1.0.0")]
    public sealed class DamageIndicatorPlugin : BaseUnityPlugin
    {
        public const string Guid = "damageindicator";

        internal static ManualLogSource Log;
        static bool patched;

        void Awake()
        {
            Log = Logger;
            if (patched) return;
            patched = true;
            new Harmony(Guid).Patch(
                AccessTools.Method(typeof(HealthHandler), "TakeDamage"),
                prefix: new HarmonyMethod(typeof(TakeDamagePatch), nameof(TakeDamagePatch.Prefix)));
        }
    }

    public static class TakeDamagePatch
    {
        /// <summary>Shows one damage number for the unit of <paramref name="__instance"/>.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prefix(HealthHandler __instance, float damage)
        {
            if (__instance == null || __instance.data == null || DamageIndicatorPlugin.Log == null) return;
            var unit = __instance.data.unit;
            string name = unit != null ? unit.Team + " " + unit.name + "#" + unit.GetInstanceID() : __instance.name;
            DamageIndicatorPlugin.Log.LogInfo("DAMAGE_NUMBER " + name + " " + damage.ToString("0.##", CultureInfo.InvariantCulture));
        }
    }
}
