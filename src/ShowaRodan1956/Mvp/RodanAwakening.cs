/*
 * Runs a timed overdrive for one unit and applies its damage reduction through a static registry.
 * RodanAwakeningWindow decides when a cause opens or extends the window. Tick feeds it health and
 * the special count, and on a new cause registers the unit's health handler in enhanced and raises
 * the motor multipliers. A Harmony prefix on HealthHandler.TakeDamage looks the damaged handler up
 * in enhanced and scales positive damage while that instance is Active. End removes the
 * registration and restores the multipliers.
 */
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Generic;
using ShowaRodan1956.Motion;
using UnityEngine;

namespace ShowaRodan1956.Mvp {
    // Health below 40% and four Special releases are independent causes of one
    // bounded overdrive; each cause opens it only once until the battle is reset.
    internal sealed class RodanAwakeningWindow {
        internal RodanAwakeningTrigger Consumed, Latest;
        internal int Casts, Activations;
        internal float StartedAt, EndsAt;
        /// <summary>
        /// Strict comparison in double. At maximum 1000, health 400 does not count but 399 does. A
        /// zero or negative maximum never counts.
        /// </summary>
        internal static bool BelowThreshold(float health, float maximum)
            { return maximum > 0f && health * 100.0 < maximum * 40.0; }
        internal RodanAwakeningTrigger Evaluate(float now, float health, float maximum) {
            var status = (BelowThreshold(health, maximum)
                ? RodanAwakeningTrigger.LowHealth : RodanAwakeningTrigger.None)
                | (Casts >= RodanAwakening.RequiredSpecials ? RodanAwakeningTrigger.FourSpecials : RodanAwakeningTrigger.None);
            // Masking with Consumed keeps a condition that still holds from reopening the window
            // on later ticks.
            status &= ~Consumed;
            if (status == RodanAwakeningTrigger.None) return status;
            // A new single cause confers 120 seconds and the joint window 240
            // seconds.
            int causes = status == (RodanAwakeningTrigger.LowHealth
                | RodanAwakeningTrigger.FourSpecials) ? 2 : 1;
            Consumed |= status;
            Latest = status;
            Activations += causes;
            StartedAt = now;
            // Extends from the current end while the window is open, otherwise from now. LowHealth
            // at 10 s ends at 130; FourSpecials at 50 s then pushes the end to 250. Both at once
            // at 10 s also give 250.
            EndsAt = Math.Max(EndsAt, now) + causes * RodanAwakening.Duration;
            return status;
        }
        internal void Reset() { Consumed = Latest = RodanAwakeningTrigger.None; Casts = Activations = 0; StartedAt = EndsAt = 0f; }
    }

    public sealed class RodanAwakening {
        public const int HealthThresholdPercent = 40, RequiredSpecials = 4;
        public const float Duration = 120.0f, FlightSpeed = 1.2f, BaseAttack = 1.2f;
        public const float SpecialDamage = 1.45f;
        public const float AttackPlayback = 1.1f;
        public const float IncomingDamage = 0.9f;

        private readonly RodanCombat combat;
        private readonly RodanSpecialSettings settings;
        private readonly RodanFlybyEffects effects;
        private readonly Unit owner; private readonly RodanAwakeningWindow window = new RodanAwakeningWindow();
        private GameStateManager battleState;
        private HealthHandler registeredHandler;
        public RodanAwakeningTrigger Trigger { get { return window.Latest; } } public RodanAwakeningTrigger TriggeredCauses { get { return window.Consumed; } } public int Activations { get { return window.Activations; } } public int SpecialCasts { get { return window.Casts; } } public float StartedAt { get { return window.StartedAt; } } public float EndsAt { get { return window.EndsAt; } } public bool Used { get { return TriggeredCauses != RodanAwakeningTrigger.None; } }
        /// <summary>
        /// Tick compares the time it is passed, while this compares Time.time.
        /// </summary>
        public bool Active { get { return registeredHandler != null && Time.time < EndsAt && combat != null && combat.isActiveAndEnabled && battleState != null && battleState.GameState == GameState.BattleState && RodanTabsBridge.Alive(owner); } }

        internal RodanAwakening(RodanCombat combat, RodanSpecialSettings settings, RodanFlybyEffects effects) { this.combat = combat; this.settings = settings; this.effects = effects; owner = combat.Bridge.Owner; }
        internal void CountSpecialRelease() { window.Casts++; }
        internal bool WillOpenFromLowHealth { get { return settings.AwakeningEnabled && (TriggeredCauses & RodanAwakeningTrigger.LowHealth) == 0 && RodanAwakeningWindow.BelowThreshold(owner.data.health, owner.data.maxHealth); } }

        internal void Tick(float now, GameStateManager state) {
            if (!settings.AwakeningEnabled) { if (!ReferenceEquals(registeredHandler, null)) End(); return; }
            // No cause is evaluated or consumed until a health handler exists.
            if (owner.data.healthHandler == null) return;
            var trigger = window.Evaluate(now, owner.data.health, owner.data.maxHealth);
            // With no new cause, the overdrive ends only once the window has run out.
            if (trigger == RodanAwakeningTrigger.None) { if (!ReferenceEquals(registeredHandler, null) && now >= EndsAt) End(); return; }
            // Already registered: Evaluate has already extended EndsAt, so only the effects are
            // refreshed.
            if (registeredHandler != null) { effects.RefreshAwakening(); return; }
            // Reached when the handler compares equal to null while its reference is still held.
            // The stale registry entry is dropped before re-registering.
            if (!ReferenceEquals(registeredHandler, null)) End();
            battleState = state; registeredHandler = owner.data.healthHandler; enhanced[registeredHandler] = this;
            combat.Motor.FlightSpeedMultiplier = FlightSpeed; combat.Motor.AttackPlaybackMultiplier = AttackPlayback; effects.BeginAwakening();
        }
        internal void ResetBattle() { End(); window.Reset(); }
        /// <summary>
        /// Multipliers and effects are reset whether or not a handler was registered.
        /// </summary>
        private void End() {
            if (!ReferenceEquals(registeredHandler, null)) enhanced.Remove(registeredHandler);
            registeredHandler = null; battleState = null;
            if (combat.Bridge != null && combat.Bridge.Motor != null) { combat.Motor.FlightSpeedMultiplier = 1f; combat.Motor.AttackPlaybackMultiplier = 1f; }
            if (effects != null) effects.EndAwakening();
        }

        internal static bool IsEnhanced(Unit attacker) {
            // The count check skips the lookup while no unit is in overdrive.
            return enhanced.Count > 0 && attacker != null && attacker.data != null && ReceivesBonus(attacker.data.healthHandler);
        }
        private static bool ReceivesBonus(HealthHandler handler) {
            RodanAwakening state; return handler != null && enhanced.TryGetValue(handler, out state) && state.Active;
        }
        internal static void InstallDefense(Harmony hooks) {
            var target = AccessTools.Method(typeof(HealthHandler), "TakeDamage", new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) }, null);
            // Priority.Last runs this prefix after other prefixes on TakeDamage, so it scales the
            // value they leave.
            var prefix = new HarmonyMethod(typeof(RodanAwakening), "ReduceIncoming"){ priority = Priority.Last };
            hooks.Patch(target, prefix: prefix);
        }
        /// <summary>
        /// __0 is TakeDamage's float first argument. A positive value on an Active handler drops to
        /// 90%, so 100 becomes 90.
        /// </summary>
        private static void ReduceIncoming(HealthHandler __instance, ref float __0) { if (__0 > 0f && ReceivesBonus(__instance)) __0 *= IncomingDamage; }
        /// <summary>
        /// Static and shared by every instance. It is keyed by health handler so the damage hook
        /// can reach the owning overdrive.
        /// </summary>
        private static readonly Dictionary<HealthHandler, RodanAwakening> enhanced = new Dictionary<HealthHandler, RodanAwakening>();
    }
}
