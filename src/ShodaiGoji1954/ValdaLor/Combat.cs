/*
 * Drives kaiju combat support: a music component that loops an embedded clip while a matching unit
 * fights, a per-unit target cache, physics query helpers, a damage relay and a fading ground ring.
 * ShodaiCombatTargets keeps one Target per Unit in a static dictionary; Info creates entries
 * lazily, and only Roster prunes them or clears them on a scene change. Target reads colliders and
 * ground height through the shared ShodaiCombatQueries instance, whose buffers grow whenever a
 * query fills them. Owner and Terrain classify hit colliders so that callers can tell units apart
 * from level geometry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.UnitPlacement;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace ShodaiGoji1954.ValdaLor;
public sealed class ShodaiBattleMusic : MonoBehaviour {
    AudioSource source;
    void OnEnable() { KaijuProject.KaijuBgmSettings.Changed += OnMusicChanged; }
    void OnDisable() {
        KaijuProject.KaijuBgmSettings.Changed -= OnMusicChanged;
        if (source != null) source.Stop();
    }
    void OnMusicChanged(bool enabled) { if (!enabled && source != null) source.Stop(); }
    /// <summary>
    /// The clip loads asynchronously, so Refresh does nothing until the callback has assigned
    /// source.clip.
    /// </summary>
    System.Collections.IEnumerator Start() {
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = true;
        source.spatialBlend = 0;
        source.volume = 0.65f;
        yield return ShodaiRoarAudio.LoadEmbedded("Godzilla_Battle_M1.mp3", AudioType.MPEG, clip => { source.clip = clip; });
    }
    /// <summary>
    /// Plays only while a battle runs and at least one unit in the given array uses
    /// ShodaiPlugin.Blueprint and is enabled, undead and above zero health. Otherwise it stops the
    /// music. It also stops at once when the settings disable music.
    /// </summary>
    public void Refresh(Unit[] units) {
        if (source == null || source.clip == null) return;
        if (!KaijuProject.KaijuBgmSettings.Enabled) { if (source.isPlaying) source.Stop(); return; }
        if (ShodaiCreature.Battle)
            foreach (Unit unit in units)
                if (unit.unitBlueprint == ShodaiPlugin.Blueprint && unit.isActiveAndEnabled && !unit.dead && unit.data != null && !unit.data.Dead && unit.data.health > 0) {
                    if (!source.isPlaying) source.Play();
                    return;
                }
        if (source.isPlaying) source.Stop();
    }
}
internal static class ShodaiCombatTargets {
    /// <summary>
    /// Cached targeting data for one unit, refreshed on timers so that repeated queries in the same
    /// frame reuse earlier results.
    /// </summary>
    internal sealed class Target {
        readonly Unit unit;
        float nextShapes, nextAir;
        Rigidbody observedBody;
        readonly List<Collider> shapes = new(16);
        bool hasGround, airborne;
        float height;
        internal Target(Unit unit) { this.unit = unit; }
        internal List<Collider> Shapes {
            get {
                // The list is rebuilt every 0.26 s, or sooner when the unit's main rigidbody is
                // replaced. It prefers the holder's reflected collider array filtered by Solid. If
                // that yields nothing, it falls back to every collider on active children, without
                // filtering.
                if (Time.time >= nextShapes || observedBody != unit.data.mainRig) {
                    observedBody = unit.data.mainRig;
                    nextShapes = Time.time + 0.26f;
                    shapes.Clear();
                    RigidbodyHolder holder = unit.GetComponentInChildren<RigidbodyHolder>(true);
                    Collider[] all = holder != null && PublishedColliders != null ? PublishedColliders.GetValue(holder) as Collider[] : null;
                    if (all != null) foreach (Collider shape in all) if (Solid(shape)) shapes.Add(shape);
                    if (shapes.Count == 0) unit.GetComponentsInChildren(false, shapes);
                }
                return shapes;
            }
        }
        /// <summary>
        /// Starts from the torso, or from the air-target position, then takes the solid shape whose
        /// closest point is nearest to origin and pulls that point inset units toward the shape's
        /// bounds centre. The lead adds velocity times lead, clamped to maxLead. Example: velocity
        /// (10,0,0) with lead 0.3 gives (3,0,0), and maxLead 2 clamps it to (2,0,0).
        /// </summary>
        internal Vector3 Aim(Vector3 origin, float inset, float lead, float maxLead) {
            Vector3 best = unit.data.torso != null ? unit.data.torso.position : AirTargets.Position(unit);
            float bestScore = float.PositiveInfinity;
            foreach (Collider shape in Shapes) if (Solid(shape)) {
                Vector3 point = Closest(shape, origin);
                float score = (point - origin).sqrMagnitude;
                if (score >= bestScore) continue;
                bestScore = score;
                best = Vector3.MoveTowards(point, shape.bounds.center, inset);
            }
            Rigidbody body = unit.data.mainRig;
            if (body != null && !body.isKinematic && lead > 0) {
                Vector3 velocity = body.velocity;
                if (!float.IsNaN(velocity.sqrMagnitude) && !float.IsInfinity(velocity.sqrMagnitude))
                    best += Vector3.ClampMagnitude(velocity * lead, maxLead);
            }
            return best;
        }
        internal void AirState(out float above, out bool flying) {
            // Ground state is recomputed at most every 0.14 s; between refreshes the cached values
            // are returned.
            if (Time.time >= nextAir) {
                nextAir = Time.time + 0.14f;
                Vector3 point = AirTargets.Position(unit);
                hasGround = false; height = 0; airborne = false;
                // The ray starts 0.05 above the point and has unlimited length. The highest hit on
                // terrain whose normal.y is at least 0.5 counts as the landing height.
                int count = ground.Raycast(point + Vector3.up * 0.05f, Vector3.down, float.PositiveInfinity);
                float landing = float.NegativeInfinity;
                for (int i = 0; i < count; i++) { RaycastHit hit = ground.Rays[i]; if (hit.normal.y >= 0.5f && Terrain(hit.collider)) landing = Mathf.Max(landing, hit.point.y); }
                if (!float.IsNegativeInfinity(landing)) {
                    hasGround = true;
                    height = Mathf.Max(0, point.y - landing);
                    airborne = height >= AirTargets.MinimumAirHeight;
                    // A unit high enough to count as airborne is still treated as grounded if any
                    // solid shape spans from 0.2 below to 0.65 above the landing height. Example:
                    // with landing 0, a shape whose bounds.min.y is 0.5 cancels flying.
                    if (airborne) foreach (Collider shape in Shapes) if (Solid(shape)) { Bounds bounds = shape.bounds; if (bounds.min.y <= landing + 0.65f && bounds.max.y >= landing - 0.2f) { airborne = false; break; } }
                }
            }
            // Reports -1 when no ground was found below the unit.
            above = hasGround ? height : -1f;
            flying = airborne;
        }
    }
    /// <summary>
    /// Layer mask with every layer except 23 and 24; Solid and all ShodaiCombatQueries use it.
    /// </summary>
    internal const int HitLayers = ~((1 << 23) | (1 << 24));
    /// <summary>
    /// Can be null; Shapes then goes straight to the child-collider fallback.
    /// </summary>
    static readonly System.Reflection.FieldInfo PublishedColliders = typeof(RigidbodyHolder).GetField("allColliders", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
    static readonly Dictionary<Unit, Target> targets = new();
    static readonly ShodaiCombatQueries ground = new();
    static readonly List<Unit> removed = new();
    static Unit[] roster = new Unit[0];
    static float nextRoster;
    static int scene = -1;
    /// <summary>
    /// Rescans all units at most every 0.22 s. A change of active scene clears the target cache and
    /// forces a rescan. Destroyed, dead or inactive units are collected first and removed
    /// afterwards, because a dictionary can't be changed while it is being enumerated.
    /// </summary>
    internal static Unit[] Roster() {
        int current = SceneManager.GetActiveScene().handle;
        if (current != scene) { scene = current; targets.Clear(); nextRoster = 0; }
        if (Time.time < nextRoster) return roster;
        roster = UnityEngine.Object.FindObjectsOfType<Unit>(); nextRoster = Time.time + 0.22f;
        foreach (var entry in targets) { Unit unit = entry.Key; if (unit == null || unit.dead || !unit.gameObject.activeInHierarchy) removed.Add(unit); }
        foreach (Unit unit in removed) targets.Remove(unit);
        removed.Clear();
        return roster;
    }
    internal static Target Info(Unit unit) {
        if (!targets.TryGetValue(unit, out Target info)) { info = new Target(unit); targets.Add(unit, info); }
        return info;
    }
    /// <summary>
    /// Solid means an enabled, active, non-trigger collider on a layer inside HitLayers.
    /// </summary>
    internal static bool Solid(Collider collider) {
        return collider != null && collider.enabled && collider.gameObject.activeInHierarchy && !collider.isTrigger && (HitLayers & (1 << collider.gameObject.layer)) != 0;
    }
    /// <summary>
    /// Resolution order: a Unit above the collider, then a Unit above its rigidbody, then the
    /// TeamHolder's spawner and then its target, and finally one of three relay Damagables that
    /// name their owner. Non-solid colliders return null.
    /// </summary>
    internal static Unit Owner(Collider collider) {
        if (!Solid(collider)) return null;
        Unit result = collider.GetComponentInParent<Unit>();
        if (result == null && collider.attachedRigidbody != null) result = collider.attachedRigidbody.GetComponentInParent<Unit>();
        if (result != null) return result;
        TeamHolder holder = collider.GetComponentInParent<TeamHolder>();
        if (holder != null) {
            if (holder.spawner != null) result = holder.spawner.GetComponentInParent<Unit>();
            if (result == null && holder.target != null) result = holder.target.GetComponentInParent<Unit>();
            if (result != null) return result;
        }
        Damagable damageable = collider.GetComponentInParent<Damagable>();
        if (damageable is GodzillaDamageRelay godzilla && godzilla != null) return godzilla.Owner;
        if (damageable is Mothra1961.Flight.MothraDamageRelay mothra && mothra != null) return mothra.Owner;
        if (damageable is MothraLarva1961.LarvaDamageRelay larva && larva != null) return larva.Owner;
        return null;
    }
    internal static Vector3 Closest(Collider collider, Vector3 origin) {
        // Collider.ClosestPoint doesn't support non-convex mesh colliders, so for those the
        // nearest point on the bounding box is used.
        return collider is MeshCollider mesh && !mesh.convex
            ? collider.bounds.ClosestPoint(origin) : collider.ClosestPoint(origin);
    }
    internal static bool Terrain(Collider collider) {
        // Terrain is solid geometry that has no owning unit, placement cursor, team holder or
        // Damagable, and whose rigidbody is absent or kinematic.
        return Solid(collider) && collider.GetComponentInParent<PlacementCursor>() == null && Owner(collider) == null &&
               collider.GetComponentInParent<TeamHolder>() == null && collider.GetComponentInParent<Damagable>() == null &&
               (collider.attachedRigidbody == null || collider.attachedRigidbody.isKinematic);
    }
}
public sealed class BodyPart { public string Name; public BoxCollider Box; public bool Foot; }
/// <summary>
/// The result arrays are shared and overwritten by each call, so callers must read them before the
/// next query on the same instance.
/// </summary>
internal sealed class ShodaiCombatQueries {
    const QueryTriggerInteraction Triggers = QueryTriggerInteraction.Ignore;
    const int Layers = ShodaiCombatTargets.HitLayers;
    internal Collider[] Hits = new Collider[128];
    internal RaycastHit[] Rays = new RaycastHit[32], Swept = new RaycastHit[96];
    internal int Box(Vector3 center, Vector3 size, Quaternion rotation) {
        int count;
        while ((count = Physics.OverlapBoxNonAlloc(center, size, Hits, rotation, Layers, Triggers)) == Hits.Length) Array.Resize(ref Hits, Hits.Length * 2);
        return count;
    }
    internal int Capsule(Vector3 first, Vector3 second, float radius) {
        int count;
        while ((count = Physics.OverlapCapsuleNonAlloc(first, second, radius, Hits, Layers, Triggers)) == Hits.Length) Array.Resize(ref Hits, Hits.Length * 2);
        return count;
    }
    internal int SweepBox(Vector3 origin, Vector3 size, Vector3 delta, Quaternion rotation) {
        float distance = delta.magnitude;
        // Movement under 0.001 returns no hits; otherwise delta is divided by its length to get
        // the unit direction.
        if (distance < 0.001f) return 0;
        int count;
        while ((count = Physics.BoxCastNonAlloc(origin, size, delta / distance, Swept, rotation, distance, Layers, Triggers)) == Swept.Length) Array.Resize(ref Swept, Swept.Length * 2);
        return count;
    }
    internal int SweepSphere(Vector3 origin, Vector3 delta, float radius) {
        float distance = delta.magnitude;
        if (distance < 0.001f) return 0;
        int count;
        while ((count = Physics.SphereCastNonAlloc(origin, radius, delta / distance, Swept, distance, Layers, Triggers)) == Swept.Length) Array.Resize(ref Swept, Swept.Length * 2);
        return count;
    }
    internal int Raycast(Vector3 origin, Vector3 direction, float distance) {
        int count;
        while ((count = Physics.RaycastNonAlloc(origin, direction, Rays, distance, Layers, Triggers)) == Rays.Length) Array.Resize(ref Rays, Rays.Length * 2);
        return count;
    }
}
/// <summary>
/// Forwards damage to the owner's health handler and drops it once the owner is null or dead.
/// </summary>
public sealed class GodzillaDamageRelay : Damagable {
    public Unit Owner;
    public override void TakeDamage(float damage, Vector3 direction, Unit damager, DamageType type) {
        if (Owner != null && !Owner.dead) Owner.data.healthHandler.TakeDamage(damage, direction, damager, type);
    }
}
public sealed class StepRing : MonoBehaviour {
    LineRenderer line; Material mat; float age;
    void Start() { line = gameObject.AddComponent<LineRenderer>(); mat = new Material(Shader.Find("Sprites/Default")); line.sharedMaterial = mat; line.loop = true; line.positionCount = 48; line.useWorldSpace = false; line.widthMultiplier = 0.055f; }
    void Update() {
        // Over 0.7 s the radius grows from 0.7 to 5 and the alpha falls from 0.22 to 0. Example:
        // at age 0.35 the radius is 2.85 and the alpha is 0.11.
        age += Time.deltaTime; float radius = Mathf.Lerp(0.7f, 5f, age / 0.7f);
        for (int i = 0; i < 48; i++) { float a = i * Mathf.PI * 2 / 48; line.SetPosition(i, new Vector3(Mathf.Cos(a) * radius, 0, Mathf.Sin(a) * radius)); }
        Color color = new Color(0.45f, 0.4f, 0.3f, Mathf.Max(0, 0.22f * (1 - age / 0.7f))); line.startColor = line.endColor = color;
        if (age > 0.7f) Destroy(gameObject);
    }
    /// <summary>
    /// The material is created per ring, so it is destroyed along with it.
    /// </summary>
    void OnDestroy() { if (mat != null) Destroy(mat); }
}
