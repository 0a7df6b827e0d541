/*
 * Applies a stacking slow-and-damage status from enemy casters to units, and scales their movement
 * through Harmony patches while it lasts. ApplyHit works out duration, slow and per-tick damage
 * from the target's size relative to a reference, then finds or adds a SilkStatus component. That
 * component registers in a capped slot table and stores fibers, each holding a lease on its
 * caster. SpeedFactor reports the strongest live slow, which patched MovementHandler.Move and
 * registered controller tick methods apply temporarily and undo in their postfix or finalizer.
 * SilkStatus.Update deals once-per-second damage, drops expired fibers and cancels itself when
 * none remain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MothraLarva1961 {
    public static class LarvaSilkStatus {
        /// <summary>
        /// Length of every fiber buffer; once a buffer is full, a new hit can only extend an
        /// existing matching fiber.
        /// </summary>
        public const int MaxFibersPerTarget = 128;
        /// <summary>
        /// Caps both the id map and the slot array; ApplyHit and TryRegister refuse new statuses
        /// once this count is reached.
        /// </summary>
        public const int MaxActiveStatuses = 256;
        /// <summary>
        /// Per-tick damage, used unless Profile picks SmallDamage for a measured target no bigger
        /// than the reference.
        /// </summary>
        internal const float NormalDamage = 200f;
        internal const float SmallDamage = 300f;
        /// <summary>
        /// Passed to the wrap visual's FadeOut when a status is cancelled.
        /// </summary>
        internal const float FadeSeconds = .35f;

        private const string HarmonyId = "MothraLarva1961.SilkStatus";
        /// <summary>
        /// Lets reflection reach private instance members of native and external types.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static Harmony harmony;
        /// <summary>
        /// Keyed by target unit instance id; holds only registered, running statuses.
        /// </summary>
        private static readonly Dictionary<int, SilkStatus> Statuses =
            new Dictionary<int, SilkStatus>(MaxActiveStatuses);
        /// <summary>
        /// ReleaseCaster walks this array instead of the dictionary, because RemoveCaster can reach
        /// Cancel and Unregister, which would change the dictionary during enumeration.
        /// </summary>
        private static readonly SilkStatus[] StatusSlots = new SilkStatus[MaxActiveStatuses];
        /// <summary>
        /// Lease count per caster instance id; the caster's SilkCasterLifetime is kept tracking
        /// while any fiber still references that caster.
        /// </summary>
        private static readonly Dictionary<int, CasterTracking> Casters = new Dictionary<int, CasterTracking>();
        /// <summary>
        /// Innermost active scope per handler, so a nested Move on the same handler scales the
        /// original force instead of an already scaled one.
        /// </summary>
        private static readonly Dictionary<MovementHandler, ForceScope> ForceScopes =
            new Dictionary<MovementHandler, ForceScope>();
        /// <summary>
        /// Keyed by the patched tick method; ControllerPrefix finds its adapter through
        /// __originalMethod.
        /// </summary>
        private static readonly Dictionary<MethodBase, SettingsAdapter> Adapters =
            new Dictionary<MethodBase, SettingsAdapter>();
        /// <summary>
        /// Units whose controller is inside a scaled tick; MovePrefix and nested ControllerPrefix
        /// calls skip them so the slow is not applied twice.
        /// </summary>
        private static readonly HashSet<int> AdapterUnits = new HashSet<int>();
        /// <summary>
        /// Shallow copy of a settings object, so scaled speeds are written to the copy while the
        /// original instance keeps its values.
        /// </summary>
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", Members);
        /// <summary>
        /// Set only after the Move patch succeeds, so a failed install is retried on the next call.
        /// </summary>
        private static bool nativeInstalled;

        public static int ActiveStatusCount { get { return Statuses.Count; } }

        /// <summary>
        /// Returns the status, or null when either unit is unusable, both are the same unit or on
        /// one team, the budget is full, or Attach rejects the hit. Hooks are installed lazily on
        /// the first hit.
        /// </summary>
        public static SilkStatus ApplyHit(Landfall.TABS.Unit target, Landfall.TABS.Unit caster,
            float targetMass, float targetHeight,
            float kingMass, float kingHeight,
            Vector3 hitPoint, Vector3 normal) {
            if (!Usable(target) || !Usable(caster) || target == caster ||
                target.Team == caster.Team)
                return null;

            InstallHooks();
            SilkStatus status;
            // A missing or destroyed entry leads to reusing or adding the component; the budget
            // check comes first, so a full table adds no component.
            if (!Statuses.TryGetValue(target.GetInstanceID(), out status) ||
                status == null) {
                if (Statuses.Count >= MaxActiveStatuses) return null;
                status = target.GetComponent<SilkStatus>();
                if (status == null) status = target.gameObject.AddComponent<SilkStatus>();
                // Registering the flight controller adapter before Attach lets ControllerPrefix
                // slow that controller from its next tick.
                InstallKnownAdapter(target);
            }

            float duration;
            float slow;
            float damage;
            Profile(targetMass, targetHeight, kingMass, kingHeight,
                    out duration, out slow, out damage);
            // Attach registers the status when needed; a false return means no fiber was added or
            // extended.
            return status.Attach(target, caster, duration, slow, damage,
                                 hitPoint, normal) ? status : null;
        }
        /// <summary>
        /// True while any live slow is above zero, since the factor is 1 minus the largest slow.
        /// </summary>
        public static bool IsControlled(Landfall.TABS.Unit target) {
            return SpeedFactor(target) < 1f;
        }

        /// <summary>
        /// Yields 1 for unusable targets or missing, disabled statuses; otherwise 1 minus the
        /// largest live slow, so a single fiber with slow .55 gives .45. ReadFactor re-summarizes
        /// at the current time, so fibers stop counting the moment they expire, before Update
        /// removes them.
        /// </summary>
        public static float SpeedFactor(Landfall.TABS.Unit target) {
            if (!Usable(target)) return 1f;
            SilkStatus status;
            return Statuses.TryGetValue(target.GetInstanceID(), out status) &&
                   status != null && status.isActiveAndEnabled
                ? status.ReadFactor(Time.time) : 1f;
        }

        public static void ReleaseCaster(Landfall.TABS.Unit caster) {
            // ReferenceEquals instead of Unity's == so a destroyed caster still has its fibers
            // removed.
            if (ReferenceEquals(caster, null)) return;
            for (int i = 0; i < StatusSlots.Length; i++) {
                SilkStatus status = StatusSlots[i];
                if (status != null) status.RemoveCaster(caster);
            }
        }

        internal static bool Usable(Landfall.TABS.Unit unit) {
            return unit != null && unit.isActiveAndEnabled && LarvaRules.Alive(unit);
        }

        /// <summary>
        /// Takes the first free slot and stores its index in BudgetSlot, letting Unregister clear
        /// it without a search. Returns false at the cap or with no free slot.
        /// </summary>
        internal static bool TryRegister(Landfall.TABS.Unit unit, SilkStatus status) {
            if (Statuses.Count >= MaxActiveStatuses) return false;
            for (int i = 0; i < StatusSlots.Length; i++) {
                if (StatusSlots[i] != null) continue;
                StatusSlots[i] = status;
                status.BudgetSlot = i;
                Statuses[unit.GetInstanceID()] = status;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the map entry only if it still points to this status, so a newer registration
        /// under the same id is left alone.
        /// </summary>
        internal static void Unregister(int id, SilkStatus status) {
            SilkStatus registered;
            if (Statuses.TryGetValue(id, out registered) && ReferenceEquals(registered, status))
                Statuses.Remove(id);
            int slot = status.BudgetSlot;
            if (slot >= 0 && slot < StatusSlots.Length && ReferenceEquals(StatusSlots[slot], status))
                StatusSlots[slot] = null;
            status.BudgetSlot = -1;
        }

        /// <summary>
        /// The first lease adds or reuses a SilkCasterLifetime bound to the caster; later leases
        /// only increment the count. Returns the id that fibers store for ReleaseLease.
        /// </summary>
        internal static int RetainCaster(Landfall.TABS.Unit caster) {
            int id = caster.GetInstanceID();
            CasterTracking tracking;
            if (Casters.TryGetValue(id, out tracking)) {
                tracking.Leases++;
                // CasterTracking is a struct, so the incremented copy has to be written back.
                Casters[id] = tracking;
                return id;
            }
            SilkCasterLifetime lifetime = caster.GetComponent<SilkCasterLifetime>();
            if (lifetime == null) lifetime = caster.gameObject.AddComponent<SilkCasterLifetime>();
            lifetime.Bind(caster);
            tracking.Lifetime = lifetime;
            tracking.Leases = 1;
            Casters.Add(id, tracking);
            return id;
        }

        internal static void ReleaseLease(int casterId) {
            CasterTracking tracking;
            if (!Casters.TryGetValue(casterId, out tracking)) return;
            // Writes the decremented copy back; at zero the entry is removed and the lifetime
            // component stops tracking.
            if (--tracking.Leases > 0) {
                Casters[casterId] = tracking;
                return;
            }
            Casters.Remove(casterId);
            if (tracking.Lifetime != null) tracking.Lifetime.StopTracking();
        }

        /// <summary>
        /// Rejects zero, negatives, NaN and infinities.
        /// </summary>
        private static bool Positive(float value) {
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Scale is the fourth root of massRatio times heightRatio. Equal size gives scale 1:
        /// duration 20, slow .55. A target 16 times heavier and 4 times taller gives sqrt(4*2) ≈
        /// 2.83: duration about 7.07, slow about .19. Bigger targets get shorter, weaker slows.
        /// </summary>
        private static void Profile(float mass, float height, float kingMass, float kingHeight,
            out float duration, out float slow, out float damage) {
            if (!Positive(kingMass)) kingMass = LarvaReferences.KingMass;
            if (!Positive(kingHeight)) kingHeight = LarvaReferences.KingHeight;
            // Computed before the 1f fallbacks below, so a reference that had to be replaced with
            // 1 yields NormalDamage.
            bool measured = Positive(mass) && Positive(height) &&
                           Positive(kingMass) && Positive(kingHeight);
            if (!Positive(kingMass)) kingMass = 1f;
            if (!Positive(kingHeight)) kingHeight = 1f;
            // An unmeasured target is treated as 16 times the reference mass and 4 times its
            // height.
            if (!Positive(mass)) mass = kingMass * 16f;
            if (!Positive(height)) height = kingHeight * 4f;
            // Clamping keeps both ratios finite and nonzero before the square roots.
            float massRatio = Mathf.Clamp(mass / kingMass, .0001f, 1000000f);
            float heightRatio = Mathf.Clamp(height / kingHeight, .0001f, 1000000f);
            float scale = Mathf.Sqrt(Mathf.Sqrt(massRatio) * Mathf.Sqrt(heightRatio));
            // Duration stays within 6 to 28 seconds and slow within .1 to .7.
            duration = Mathf.Clamp(20f / scale, 6f, 28f);
            slow = Mathf.Clamp(.55f / scale, .1f, .7f);
            // SmallDamage only when the target was measured and is no taller and no heavier than
            // the reference.
            damage = measured && height <= kingHeight && mass <= kingMass
                ? SmallDamage : NormalDamage;
        }

        /// <summary>
        /// Throws InvalidOperationException if Move(RigidbodyHolder, MovementInstance) or a Vector3
        /// force field is missing. After patching, scans loaded assemblies for the flight
        /// controller type and tries its optional adapter.
        /// </summary>
        public static void InstallHooks() {
            if (nativeInstalled) return;
            EnsureHarmony();

            MethodInfo movement = typeof(MovementHandler).GetMethod("Move", Members, null,
                new[] { typeof(RigidbodyHolder), typeof(MovementInstance) }, null);
            FieldInfo forceField = typeof(MovementHandler).GetField("force", Members);
            if (movement == null || forceField == null ||
                forceField.FieldType != typeof(Vector3))
                throw new InvalidOperationException(
                    "Silk: native MovementHandler.Move/force signature changed.");
            // Harmony runs higher priorities first, so the restoring postfix at 800 runs ahead of
            // postfixes at default priority.
            harmony.Patch(movement, prefix: Hook("MovePrefix", 0),
                          postfix: Hook("MovePostfix", 800),
                          finalizer: Hook("MoveFinalizer", 0));
            nativeInstalled = true;

            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                Type type = assembly.GetType(
                    "Mothra1961.Flight.MothraFlightController", false);
                if (type != null) InstallMothraAdapter(type);
            }
        }

        private static void EnsureHarmony() {
            if (harmony == null) harmony = new Harmony(HarmonyId);
        }

        /// <summary>
        /// Looks up a private static method of this class by name.
        /// </summary>
        private static HarmonyMethod Hook(string name, int priority) {
            return new HarmonyMethod(typeof(LarvaSilkStatus).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)) {
                priority = priority
            };
        }

        /// <summary>
        /// Finds the unit through the holder's data or its parents. When the unit is slowed and not
        /// inside an adapter tick, it pushes a scope and scales force; force (10,0,0) at factor .45
        /// becomes (4.5,0,0) during Move and is restored afterwards. A nested call takes Unscaled
        /// from the parent scope, so it never compounds to 2.025.
        /// </summary>
        private static void MovePrefix(MovementHandler __instance,
            RigidbodyHolder __0, ref Vector3 ___force, out ForceScope __state) {
            __state = null;
            Landfall.TABS.Unit unit = __0 != null && __0.data != null ? __0.data.unit : null;
            if (unit == null && __0 != null) unit = __0.GetComponentInParent<Landfall.TABS.Unit>();
            float factor = unit == null || AdapterUnits.Contains(unit.GetInstanceID())
                ? 1f : SpeedFactor(unit);
            ForceScope current;
            ForceScopes.TryGetValue(__instance, out current);
            // With no slow and no enclosing scope there is nothing to restore; inside an enclosing
            // scope a scope is still pushed, so force is reset from Unscaled and restored later.
            if (factor >= 1f && current == null) return;
            __state = new ForceScope {
                Handler = __instance,
                Before = ___force,
                Unscaled = current == null ? ___force : current.Unscaled,
                Parent = current
            };
            ForceScopes[__instance] = __state;
            ___force = __state.Unscaled * factor;
        }

        /// <summary>
        /// Postfix and finalizer both restore; the Restored flag turns the second call into a
        /// no-op.
        /// </summary>
        private static void MovePostfix(ref Vector3 ___force, ForceScope __state) {
            if (__state != null) __state.Restore(ref ___force);
        }

        private static Exception MoveFinalizer(Exception __exception,
            ref Vector3 ___force, ForceScope __state) {
            if (__state != null) __state.Restore(ref ___force);
            // Returning the exception unchanged lets it propagate after force is restored.
            return __exception;
        }


        /// <summary>
        /// Returns false when the tick method is not a parameterless void, the settings field is
        /// missing, readonly or a value type, or any speed field is not a writable float. Falls
        /// back to the auto-property backing field. Settings must be a reference type because the
        /// prefix swaps the field for a scaled clone.
        /// </summary>
        public static bool RegisterSettingsAdapter(Type controllerType, string tickMethod,
            string settingsMember, params string[] speedFields) {
            if (controllerType == null || !typeof(Component).IsAssignableFrom(controllerType))
                throw new ArgumentException("A Unity Component controller type is required.");
            MethodInfo method = controllerType.GetMethod(tickMethod, Members, null,
                Type.EmptyTypes, null);
            FieldInfo settings = controllerType.GetField(settingsMember, Members);
            if (settings == null)
                settings = controllerType.GetField("<" + settingsMember + ">k__BackingField", Members);
            if (method == null || method.ReturnType != typeof(void) ||
                settings == null || settings.IsInitOnly || settings.FieldType.IsValueType ||
                speedFields == null || speedFields.Length == 0)
                return false;
            // Re-registration returns true without patching a second time.
            if (Adapters.ContainsKey(method)) return true;

            FieldInfo[] fields = new FieldInfo[speedFields.Length];
            for (int i = 0; i < fields.Length; i++) {
                fields[i] = settings.FieldType.GetField(speedFields[i], Members);
                if (fields[i] == null || fields[i].FieldType != typeof(float) ||
                    fields[i].IsInitOnly)
                    return false;
            }

            SettingsAdapter adapter = new SettingsAdapter {
                Settings = settings,
                Speeds = fields
            };
            EnsureHarmony();
            // Added before Patch so the prefix can find it from the first call; removed if Patch
            // throws.
            Adapters.Add(method, adapter);
            try {
                harmony.Patch(method, prefix: Hook("ControllerPrefix", 0),
                              postfix: Hook("ControllerPostfix", 800),
                              finalizer: Hook("ControllerFinalizer", 0));
                return true;
            } catch { Adapters.Remove(method); throw; }
        }

        /// <summary>
        /// Includes inactive children and matches by full type name.
        /// </summary>
        private static void InstallKnownAdapter(Landfall.TABS.Unit target) {
            Component[] behaviors = target.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviors.Length; i++) {
                if (behaviors[i] != null && behaviors[i].GetType().FullName ==
                    "Mothra1961.Flight.MothraFlightController")
                    InstallMothraAdapter(behaviors[i].GetType());
            }
        }

        /// <summary>
        /// Scales MaximumSpeed and ClimbSpeed in the settings and, when an Order field with Vector3
        /// Velocity and float ClimbSpeed exists, those order values too. Any failure becomes a
        /// warning instead of an exception.
        /// </summary>
        private static void InstallMothraAdapter(Type type) {
            try {
                if (!RegisterSettingsAdapter(type, "FixedUpdate", "Settings",
                        "MaximumSpeed", "ClimbSpeed")) return;
                // Same lookup signature as RegisterSettingsAdapter, so it finds the same key.
                SettingsAdapter adapter = Adapters[type.GetMethod("FixedUpdate", Members, null,
                    Type.EmptyTypes, null)];
                FieldInfo order = type.GetField("Order", Members);
                if (order == null) return;
                FieldInfo velocity = order.FieldType.GetField("Velocity", Members);
                FieldInfo climb = order.FieldType.GetField("ClimbSpeed", Members);
                if (velocity == null || velocity.FieldType != typeof(Vector3) ||
                    climb == null || climb.FieldType != typeof(float)) return;
                adapter.Order = order;
                adapter.OrderVelocity = velocity;
                adapter.OrderClimb = climb;
            } catch (Exception error) {
                Debug.LogWarning("Silk: optional Mothra movement adapter could not be installed: " + error.Message);
            }
        }

        /// <summary>
        /// Skips controllers whose unit is already in a scaled tick, unslowed units and
        /// unregistered methods. Otherwise swaps the settings for a clone with scaled speeds and
        /// scales the order's velocity and climb in place, keeping the originals. MaximumSpeed 12
        /// at factor .45 becomes 5.4 in the clone.
        /// </summary>
        private static void ControllerPrefix(Component __instance, MethodBase __originalMethod,
            out ControllerScope __state) {
            __state = null;
            if (__instance == null) return;
            Landfall.TABS.Unit unit = __instance.GetComponentInParent<Landfall.TABS.Unit>();
            if (unit == null || AdapterUnits.Contains(unit.GetInstanceID())) return;
            float factor = SpeedFactor(unit);
            if (factor >= 1f) return;
            SettingsAdapter adapter;
            if (!Adapters.TryGetValue(__originalMethod, out adapter)) return;
            ControllerScope scope = new ControllerScope {
                Controller = __instance,
                Adapter = adapter,
                UnitId = unit.GetInstanceID()
            };
            __state = scope;
            // Added before any change, so MovePrefix leaves this unit's force alone during the
            // tick and Restore's finally removes the mark again.
            AdapterUnits.Add(scope.UnitId);
            try {
                scope.OriginalSettings = adapter.Settings.GetValue(__instance);
                if (scope.OriginalSettings != null) {
                    object clone = CloneMethod.Invoke(scope.OriginalSettings, null);
                    for (int i = 0; i < adapter.Speeds.Length; i++) {
                        FieldInfo speed = adapter.Speeds[i];
                        speed.SetValue(clone, (float)speed.GetValue(clone) * factor);
                    }
                    adapter.Settings.SetValue(__instance, clone);
                    scope.SettingsChanged = true;
                }
                if (adapter.Order != null) {
                    scope.Order = adapter.Order.GetValue(__instance);
                    if (scope.Order != null) {
                        scope.OrderVelocity = (Vector3)adapter.OrderVelocity.GetValue(scope.Order);
                        scope.OrderClimb = (float)adapter.OrderClimb.GetValue(scope.Order);
                        // Set before writing, so a failing write still restores both original
                        // values.
                        scope.OrderChanged = true;
                        adapter.OrderVelocity.SetValue(scope.Order, scope.OrderVelocity * factor);
                        adapter.OrderClimb.SetValue(scope.Order, scope.OrderClimb * factor);
                    }
                }
            } catch (Exception error) {
                // Undoes any partial change; each adapter warns only once.
                scope.Restore();
                if (!adapter.ReportedError) {
                    adapter.ReportedError = true;
                    Debug.LogWarning("Silk: optional controller adapter failed: " + error.Message);
                }
            }
        }

        private static void ControllerPostfix(ControllerScope __state) {
            if (__state != null) __state.Restore();
        }

        private static Exception ControllerFinalizer(Exception __exception, ControllerScope __state) {
            if (__state != null) __state.Restore();
            return __exception;
        }

        /// <summary>
        /// Linked scope for one Move call: Before is the force on entry, Unscaled the outermost
        /// original, Parent the enclosing scope.
        /// </summary>
        private sealed class ForceScope {
            internal MovementHandler Handler;
            internal Vector3 Before;
            internal Vector3 Unscaled;
            internal ForceScope Parent;
            internal bool Restored;

            /// <summary>
            /// Restores once, then pops the handler back to its parent scope or removes it.
            /// </summary>
            internal void Restore(ref Vector3 force) {
                if (Restored) return;
                Restored = true;
                force = Before;
                if (Parent == null) ForceScopes.Remove(Handler);
                else ForceScopes[Handler] = Parent;
            }
        }

        /// <summary>
        /// Reflected members shared by every call on one controller type; the Order fields stay
        /// null when the order lookup fails.
        /// </summary>
        private sealed class SettingsAdapter {
            internal FieldInfo Settings;
            internal FieldInfo Order;
            internal FieldInfo OrderVelocity;
            internal FieldInfo OrderClimb;
            internal FieldInfo[] Speeds;
            internal bool ReportedError;
        }

        private sealed class ControllerScope {
            internal Component Controller;
            internal SettingsAdapter Adapter;
            internal int UnitId;
            internal object OriginalSettings;
            internal object Order;
            internal Vector3 OrderVelocity;
            internal float OrderClimb;
            internal bool SettingsChanged;
            internal bool OrderChanged;
            internal bool Restored;

            /// <summary>
            /// Nested finally blocks put the settings back and clear the AdapterUnits mark even if
            /// restoring the order throws.
            /// </summary>
            internal void Restore() {
                if (Restored) return;
                Restored = true;
                try {
                    if (OrderChanged) {
                        Adapter.OrderVelocity.SetValue(Order, OrderVelocity);
                        Adapter.OrderClimb.SetValue(Order, OrderClimb);
                    }
                } finally {
                    try {
                        if (SettingsChanged && !ReferenceEquals(Controller, null))
                            Adapter.Settings.SetValue(Controller, OriginalSettings);
                    } finally { AdapterUnits.Remove(UnitId); }
                }
            }
        }

        /// <summary>
        /// Held by value in Casters, so every change is written back.
        /// </summary>
        private struct CasterTracking {
            internal SilkCasterLifetime Lifetime;
            internal int Leases;
        }
    }

    /// <summary>
    /// One per unit and reused after Cancel, since ApplyHit takes the existing component; running
    /// tells whether it is active.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SilkStatus : MonoBehaviour {
        /// <summary>
        /// One hit's contribution: Caster for validity and damage attribution, CasterId to release
        /// its lease.
        /// </summary>
        private struct Fiber {
            internal Landfall.TABS.Unit Caster;
            internal int CasterId;
            internal float Created;
            internal float Expires;
            internal float Slow;
            internal float Damage;
        }

        /// <summary>
        /// Up to 16 cleared arrays are pooled, shared by all statuses.
        /// </summary>
        private const int MaxCachedFiberBuffers = 16;
        private static readonly Stack<Fiber[]> FiberBuffers = new Stack<Fiber[]>(MaxCachedFiberBuffers);

        /// <summary>
        /// SlowFraction, Coverage and Remaining are recomputed by Summarize and zeroed by Cancel.
        /// </summary>
        public float SlowFraction;
        public float Coverage;
        public float Remaining;
        public int DamageTicks;
        public float LastDamage;
        public Landfall.TABS.Unit Target;
        /// <summary>
        /// Index into StatusSlots, or -1 while unregistered.
        /// </summary>
        internal int BudgetSlot = -1;

        private Fiber[] fibers;
        private int fiberCount;
        private HealthHandler health;
        private SilkWrapFx wrap;
        private int targetId;
        private float nextDamage;
        private bool running;
        /// <summary>
        /// Guards against re-entering Advance while it runs.
        /// </summary>
        private bool advancing;
        private bool visualFailed;

        public int ActiveFiberCount { get { return fiberCount; } }

        /// <summary>
        /// Advances first, so pending ticks and expiries are settled with the old fibers. A fresh
        /// start registers, takes a buffer, schedules the first tick one second out, subscribes to
        /// death and sets up the wrap. With a full buffer it extends this caster's soonest-expiring
        /// fiber that has the same slow and damage, returning false if none matches.
        /// </summary>
        internal bool Attach(Landfall.TABS.Unit target, Landfall.TABS.Unit caster,
            float duration, float slow, float damage,
            Vector3 point, Vector3 normal) {
            float now = Time.time;
            if (running) Advance(now);
            if (!LarvaSilkStatus.Usable(target) || !LarvaSilkStatus.Usable(caster) ||
                target.Team == caster.Team)
                return false;

            if (!running) {
                // A failed registration returns before any state changes.
                if (!LarvaSilkStatus.TryRegister(target, this)) return false;
                Target = target;
                targetId = target.GetInstanceID();
                fibers = FiberBuffers.Count > 0
                    ? FiberBuffers.Pop() : new Fiber[LarvaSilkStatus.MaxFibersPerTarget];
                fiberCount = 0;
                running = true;
                visualFailed = false;
                DamageTicks = 0;
                LastDamage = 0f;
                nextDamage = now + 1f;
                enabled = true;
                health = target.data.healthHandler;
                if (health != null) health.UnitDied += OnTargetDied;
                // Visual setup failures only turn off visuals; the status stays active.
                try {
                    wrap = target.GetComponent<SilkWrapFx>();
                    if (wrap == null) wrap = target.gameObject.AddComponent<SilkWrapFx>();
                    wrap.Initialize(target);
                } catch (Exception error) { VisualError(error); }
            }

            if (fiberCount < fibers.Length) {
                fibers[fiberCount++] = new Fiber {
                    Caster = caster,
                    CasterId = LarvaSilkStatus.RetainCaster(caster),
                    Created = now,
                    Expires = now + duration,
                    Slow = slow,
                    Damage = damage
                };
            } else {
                int oldest = -1;
                for (int i = 0; i < fiberCount; i++) {
                    Fiber candidate = fibers[i];
                    if (!ReferenceEquals(candidate.Caster, caster) ||
                        candidate.Expires <= now ||
                        candidate.Slow != slow || candidate.Damage != damage)
                        continue;
                    if (oldest < 0 || candidate.Expires < fibers[oldest].Expires)
                        oldest = i;
                }
                if (oldest < 0) return false;
                // Max, so an extension never shortens a fiber.
                fibers[oldest].Expires = Mathf.Max(fibers[oldest].Expires, now + duration);
            }

            Summarize(now);
            if (wrap != null && !visualFailed) {
                try {
                    wrap.SetCoverage(Coverage);
                    wrap.AddImpact(point, normal);
                } catch (Exception error) { VisualError(error); }
            }
            return true;
        }
        /// <summary>
        /// Invalid once the caster is unusable, is the target itself or shares its team.
        /// </summary>
        private bool Valid(Fiber fiber) {
            return LarvaSilkStatus.Usable(fiber.Caster) && Target != null &&
                   fiber.Caster != Target && fiber.Caster.Team != Target.Team;
        }

        internal float ReadFactor(float now) {
            if (!running || !LarvaSilkStatus.Usable(Target)) return 1f;
            Summarize(now);
            return 1f - SlowFraction;
        }

        /// <summary>
        /// Slow is the largest live slow, capped at .7. Coverage is .25 for one valid fiber plus .1
        /// for each further one: three give .45, nine or more give 1.
        /// </summary>
        private void Summarize(float now) {
            float best = 0f;
            float remain = 0f;
            int valid = 0;
            for (int i = 0; i < fiberCount; i++) {
                Fiber f = fibers[i];
                if (f.Expires <= now || !Valid(f)) continue;
                valid++;
                best = Mathf.Max(best, f.Slow);
                remain = Mathf.Max(remain, f.Expires - now);
            }
            SlowFraction = Mathf.Clamp(best, 0f, .7f);
            Remaining = remain;
            Coverage = valid == 0 ? 0f : Mathf.Min(1f, .25f + .1f * (valid - 1));
        }

        /// <summary>
        /// Chooses the highest-damage fiber live at time at (created at or before it, expiring at
        /// or after it); ties go to the later expiry.
        /// </summary>
        private bool DamageSource(float at, out Fiber best) {
            best = default(Fiber);
            bool found = false;
            for (int i = 0; i < fiberCount; i++) {
                Fiber f = fibers[i];
                if (f.Created > at || f.Expires < at || !Valid(f)) continue;
                if (!found || f.Damage > best.Damage || (f.Damage == best.Damage && f.Expires > best.Expires)) {
                    best = f; found = true;
                }
            }
            return found;
        }

        private void Update() {
            if (running) Advance(Time.time);
        }

        /// <summary>
        /// Deals one tick per whole second from nextDamage up to the earlier of now and the latest
        /// valid expiry, so ticks missed during long frames are caught up. Each tick draws damage
        /// from the fiber live at that tick's time. Then it drops expired or invalid fibers and
        /// cancels when none remain.
        /// </summary>
        private void Advance(float now) {
            if (!running || advancing) return;
            if (!LarvaSilkStatus.Usable(Target)) { Cancel(); return; }
            advancing = true;
            try {
                float end = 0f;
                for (int i = 0; i < fiberCount; i++)
                    if (Valid(fibers[i])) end = Mathf.Max(end, fibers[i].Expires);
                float limit = Mathf.Min(now, end);
                // running is rechecked because TakeDamage can kill the target and cancel through
                // UnitDied.
                while (running && nextDamage <= limit) {
                    float at = nextDamage;
                    // Moves past this tick before damage is dealt; a tick with no health handler
                    // is consumed without damage.
                    nextDamage += 1f;
                    Fiber source;
                    if (DamageSource(at, out source)) {
                        if (!LarvaSilkStatus.Usable(Target)) { Cancel(); return; }
                        HealthHandler handler = Target.data.healthHandler;
                        if (handler == null) continue;
                        DamageTicks++;
                        LastDamage = source.Damage;
                        handler.TakeDamage(source.Damage, Vector3.zero, source.Caster, DamageType.Normal);
                    }
                }
                if (!running) return;
                if (!LarvaSilkStatus.Usable(Target)) { Cancel(); return; }
                // Iterates backwards because RemoveFiber moves the last fiber into the freed
                // index.
                for (int i = fiberCount - 1; i >= 0; i--)
                    if (fibers[i].Expires <= now || !Valid(fibers[i])) RemoveFiber(i);
                if (fiberCount == 0) { Cancel(); return; }
                Summarize(now);
                if (wrap != null && !visualFailed) {
                    try { wrap.SetCoverage(Coverage); }
                    catch (Exception error) { VisualError(error); }
                }
            } finally { advancing = false; }
        }

        /// <summary>
        /// Summarize keeps values current even when Advance is skipped because one is already
        /// running.
        /// </summary>
        internal void RemoveCaster(Landfall.TABS.Unit caster) {
            if (!running) return;
            for (int i = fiberCount - 1; i >= 0; i--)
                if (ReferenceEquals(fibers[i].Caster, caster)) RemoveFiber(i);
            if (fiberCount == 0) { Cancel(); return; }
            Summarize(Time.time);
            if (!advancing) Advance(Time.time);
        }

        /// <summary>
        /// Swaps the last fiber in, clears the vacated slot and releases the lease; fiber order is
        /// not kept.
        /// </summary>
        private void RemoveFiber(int index) {
            int casterId = fibers[index].CasterId;
            fiberCount--;
            fibers[index] = fibers[fiberCount];
            fibers[fiberCount] = default(Fiber);
            LarvaSilkStatus.ReleaseLease(casterId);
        }

        /// <summary>
        /// Death, disabling and destruction all cancel; Cancel is idempotent through running.
        /// </summary>
        private void OnTargetDied(Landfall.TABS.Unit unit) { Cancel(); }
        private void OnDisable() { Cancel(); }
        private void OnDestroy() { Cancel(); }

        /// <summary>
        /// Clears running first so re-entrant calls return, then unregisters, unsubscribes,
        /// releases every lease, clears and pools the buffer so it keeps no unit references, zeroes
        /// the summary, fades the visual and disables the component.
        /// </summary>
        private void Cancel() {
            if (!running) return;
            running = false;
            LarvaSilkStatus.Unregister(targetId, this);
            if (health != null) health.UnitDied -= OnTargetDied;
            health = null;
            Fiber[] releasing = fibers;
            int releasingCount = fiberCount;
            fibers = null;
            fiberCount = 0;
            for (int i = 0; i < releasingCount; i++)
                LarvaSilkStatus.ReleaseLease(releasing[i].CasterId);
            if (releasing != null) {
                Array.Clear(releasing, 0, releasing.Length);
                if (FiberBuffers.Count < MaxCachedFiberBuffers) FiberBuffers.Push(releasing);
            }
            SlowFraction = Coverage = Remaining = 0f;
            try {
                if (wrap != null) wrap.FadeOut(LarvaSilkStatus.FadeSeconds);
            } catch (Exception error) { VisualError(error); }
            enabled = false;
        }

        /// <summary>
        /// Logs only the first failure; visual calls are skipped afterwards.
        /// </summary>
        private void VisualError(Exception error) {
            if (!visualFailed)
                Debug.LogWarning("Silk wrap visual failed; status remains active: " + error.Message);
            visualFailed = true;
        }
    }
}
