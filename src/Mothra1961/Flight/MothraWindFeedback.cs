/*
 * Merges rapid wind-damage numbers from an optional damage-popup plugin into fewer, summed popups.
 * Initialize finds that plugin's static Prefix(HealthHandler, float), keeps a direct delegate to
 * it, and adds Capture as a Harmony prefix on it. Damage applies melee damage while holding the
 * victim in a thread-static context. Capture then swallows popups for that victim's own handler
 * and adds them to one Pending per handler. During battle, Tick emits the sums through the
 * delegate, at most one per handler per second and within a token budget; outside battle it drops
 * everything.
 */
using HarmonyLib;
using Pathfinding;
using Landfall.TABS;
using Landfall.TABS.GameState;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Mothra1961.Flight {
    public static class MothraWindFeedback {
        /// <summary>
        /// Amount is the total not yet shown, Due is the earliest time of this handler's next
        /// popup, and Queued keeps the entry in the queue at most once.
        /// </summary>
        private sealed class Pending {
            public Unit Unit; public HealthHandler Health;
            public float Amount, Due; public bool Queued;
        }

        private static readonly Dictionary<HealthHandler, Pending> entries =
            new Dictionary<HealthHandler, Pending>();
        private static readonly Queue<Pending> queue = new Queue<Pending>();
        private static readonly List<HealthHandler> stale =
            new List<HealthHandler>();
        [ThreadStatic] private static Unit context;
        /// <summary>
        /// Set while Tick calls the delegate: that call runs through the patched Prefix, and
        /// Capture must let it through.
        /// </summary>
        [ThreadStatic] private static bool bypass;
        private static Action<HealthHandler, float> original;
        private static Action<string> log;
        private static bool active;
        private static float tokens = 4f, cleanup;
        private static int rate = 32;

        public static int Captured { get; private set; }
        public static int Emitted { get; private set; }
        public static int PendingCount { get { return queue.Count; } }
        public static bool Enabled { get { return active; } }

        /// <summary>
        /// maxPerSecond is clamped to 8..128. If the feature is disabled, the type is absent or the
        /// signature differs, active stays false and both Damage and Capture keep normal behavior.
        /// </summary>
        public static void Initialize(bool enabled, int maxPerSecond, Action<string> logger) {
            if (!enabled) return;
            log = logger;
            rate = Mathf.Clamp(maxPerSecond, 8, 128);
            try {
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("DamageIndicator.TakeDamagePatch", false))
                    .FirstOrDefault(t => t != null);
                if (type == null) return;
                MethodInfo method = type.GetMethod("Prefix",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null, new[] { typeof(HealthHandler), typeof(float) }, null);
                if (method == null || method.ReturnType != typeof(void)) {
                    log("Mothra wind numbers: unrecognized optional plugin API; " +
                        "keeping its normal behavior.");
                    return;
                }
                original = (Action<HealthHandler, float>)Delegate.CreateDelegate(
                    typeof(Action<HealthHandler, float>), method);
                new Harmony("cynovo.kaiju.mothra1961.wind-numbers").Patch(method,
                    new HarmonyMethod(typeof(MothraWindFeedback), "Capture"));
                active = true;
                log("MOTHRA_WIND_NUMBERS merged=true maxPerSecond=" + rate);
            } catch (Exception x) {
                active = false;
                log("Mothra wind numbers adapter unavailable: " + x.Message);
            }
        }

        /// <summary>
        /// Returning true lets the popup run, and false suppresses it. Only positive, finite damage
        /// to the current context victim's own handler is captured. Once 1024 handlers are tracked,
        /// a new one is suppressed without being recorded.
        /// </summary>
        private static bool Capture(HealthHandler __0, float __1) {
            if (!active || bypass || context == null || context.data == null ||
                context.data.healthHandler != __0 || __1 <= 0f ||
                float.IsNaN(__1) || float.IsInfinity(__1)) return true;
            Pending item;
            if (!entries.TryGetValue(__0, out item)) {
                if (entries.Count >= 1024) return false;
                item = new Pending { Unit = context, Health = __0 };
                entries.Add(__0, item);
            }
            item.Amount += __1; Captured++;
            if (!item.Queued) { item.Queued = true; queue.Enqueue(item); }
            return false;
        }

        public static void Damage(Unit victim, float amount, Vector3 direction,
            Unit attacker) {
            if (!active) { victim.data.healthHandler.TakeDamage(amount, direction,
                attacker, DamageType.Melee); return; }
            // The previous context is restored in finally, so a nested Damage call or an exception
            // leaves the outer victim in place.
            Unit previous = context; context = victim;
            try { victim.data.healthHandler.TakeDamage(amount, direction, attacker,
                DamageType.Melee); } finally { context = previous; }
        }

        public static void Tick() {
            if (!active) return;
            GameStateManager state;
            try {
                state = ServiceLocator.GetService<GameStateManager>();
            } catch (KeyNotFoundException) {
                return;
            }
            if (state == null || state.GameState != GameState.BattleState) {
                queue.Clear(); entries.Clear(); tokens = 4f;
                return;
            }
            if (Time.deltaTime <= 0f) return;
            // Tokens refill at rate per second, up to a burst of 4. At rate 32 and 60 fps, each
            // frame adds about 0.53, which sustains about 32 popups per second.
            tokens = Mathf.Min(4f, tokens + Time.deltaTime * rate);
            // Fixing the count at the start keeps the loop from revisiting items it re-enqueues in
            // the same tick.
            int count = Mathf.Min(queue.Count, 1024);
            while (count-- > 0 && tokens >= 1f && queue.Count > 0) {
                Pending item = queue.Dequeue(); item.Queued = false;
                if (!MothraFlightController.Alive(item.Unit) ||
                    item.Health == null) { entries.Remove(item.Health); continue; }
                if (Time.time < item.Due) {
                    item.Queued = true; queue.Enqueue(item); continue;
                }
                float amount = item.Amount; item.Amount = 0f;
                // Setting Due one second ahead gives each handler at most one popup per second,
                // while the amount keeps accumulating.
                item.Due = Time.time + 1f; tokens -= 1f;
                try { bypass = true; original(item.Health, amount); Emitted++; }
                catch (Exception x) {
                    active = false; queue.Clear(); entries.Clear();
                    log("Mothra wind numbers adapter stopped: " + x.Message);
                    break;
                } finally { bypass = false; }
            }
            // Once a second, entries whose unit is no longer alive are gathered in stale and
            // removed after the loop, because a dictionary cannot change while it is enumerated.
            if (Time.time >= cleanup) {
                cleanup = Time.time + 1f; stale.Clear();
                foreach (KeyValuePair<HealthHandler, Pending> pair in entries)
                    if (!MothraFlightController.Alive(pair.Value.Unit)) stale.Add(pair.Key);
                foreach (HealthHandler key in stale) entries.Remove(key);
            }
        }
    }
}
