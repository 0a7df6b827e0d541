/*
 * Applies repeated impact damage to living enemies that touch the owner's foot colliders or belly
 * collider. Contacts come in two ways: Observe reads collision contact points, and Step runs
 * overlap queries every 0.1 s. Both feed Collect, which keeps one zone mask per enemy. Step then
 * empties that mask, applies foot and belly damage under separate 0.5 s cooldowns for each enemy,
 * and prunes old cooldown entries once a second. Reset clears all of this, and Step calls it
 * whenever the owner is no longer alive.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameState;
using UnityEngine;

namespace ShowaAnguirus1955
{
    internal sealed class AnguirusContactDamage
    {
        /// <summary>
        /// Cooldown per zone, in seconds. An enemy touching both zones on every step takes at most
        /// 1000 foot plus 550 belly damage per 0.5 s.
        /// </summary>
        private const float Interval = 0.5f;
        private const float PollInterval = 0.1f;
        private const float FootDamage = 1000f;
        private const float BellyDamage = 550f;
        /// <summary>
        /// Flags, so one enemy's entry can hold Foot|Belly (3) when both zones touch it before the
        /// same Step.
        /// </summary>
        [Flags]
        private enum Zone
        {
            None = 0,
            Foot = 1,
            Belly = 2
        }
        private readonly Unit owner;
        private readonly Collider[] feet;
        private readonly BoxCollider belly;
        /// <summary>
        /// Enemies touched since the last Step, keyed by unit. Several colliders of one enemy merge
        /// into a single entry.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Unit, Zone> contacts =
            new System.Collections.Generic.Dictionary<Unit, Zone>();
        /// <summary>
        /// Step copies contacts here and clears contacts before any damage is dealt, so the
        /// dictionary itself is never enumerated while TakeDamage runs.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Unit, Zone>> batch =
            new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Unit, Zone>>();
        /// <summary>
        /// Shared buffer for Poll's overlap queries. Whenever a query fills it, its size doubles
        /// from 48, up to 768.
        /// </summary>
        private Collider[] overlaps = new Collider[48];
        private float pollAt;
        /// <summary>
        /// Time at which each zone may next hit each enemy. A missing entry reads as the default
        /// (0, 0), which means ready.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Unit, HitTime> cooldowns =
            new System.Collections.Generic.Dictionary<Unit, HitTime>();
        private readonly System.Collections.Generic.List<Unit> expired = new System.Collections.Generic.List<Unit>();
        private float pruneAt;
        private struct HitTime { internal float Foot, Belly; }

        internal AnguirusContactDamage(Unit owner, Collider[] feet, BoxCollider belly)
        {
            this.owner = owner; this.feet = feet; this.belly = belly;
        }

        /// <summary>
        /// Only contact points on the belly or on one of the feet are passed to Collect; points on
        /// any other own collider are ignored.
        /// </summary>
        internal void Observe(Collision collision)
        {
            if (!OwnerAlive()) return;
            for (int i = 0; i < collision.contactCount; ++i)
            {
                ContactPoint point = collision.GetContact(i);
                // The belly is tested first, so a collider that is both the belly and listed among
                // the feet counts as Belly.
                Zone zone = point.thisCollider == belly ? Zone.Belly :
                    Array.IndexOf(feet, point.thisCollider) >= 0 ? Zone.Foot : Zone.None;
                if (zone != Zone.None) Collect(point.thisCollider, point.otherCollider, zone);
            }
        }

        internal void Step(float time)
        {
            if (!OwnerAlive()) { Reset(); return; }
            // The 0.0001 tolerance lets a step that lands just short of pollAt through float
            // rounding still poll. pollAt starts at 0, so the first step always polls.
            if (time + .0001f >= pollAt)
            {
                pollAt = time + PollInterval;
                for (int i = 0; i < feet.Length; ++i) Poll(feet[i], Zone.Foot);
                Poll(belly, Zone.Belly);
            }
            foreach (System.Collections.Generic.KeyValuePair<Unit, Zone> contact in contacts)
                batch.Add(contact);
            contacts.Clear();
            // OwnerAlive is checked again on every iteration, so damage stops partway through the
            // batch if the owner stops being alive.
            for (int i = 0; i < batch.Count && OwnerAlive(); ++i)
            {
                System.Collections.Generic.KeyValuePair<Unit, Zone> contact = batch[i];
                Unit enemy = contact.Key;
                // Enemies that died or left the enemy side since being collected, or that are
                // still immune, are skipped without touching their cooldown.
                if (!AnguirusCombat.LiveEnemy(owner, enemy) || enemy.data.immunityForSeconds > 0f) continue;
                HitTime cooldown;
                // If there is no entry, TryGetValue leaves both times at 0, so a first contact
                // passes both checks for any non-negative time.
                cooldowns.TryGetValue(enemy, out cooldown);
                float damage = 0f;
                // Example: an enemy with Foot|Belly at time 2.0 and no cooldown takes 1550 damage,
                // and both cooldowns become 2.5. At 2.3 it takes nothing. At 2.5 it takes 1550
                // again.
                if ((contact.Value & Zone.Foot) != 0 && time + .0001f >= cooldown.Foot)
                {
                    damage += FootDamage; cooldown.Foot = time + Interval;
                }
                if ((contact.Value & Zone.Belly) != 0 && time + .0001f >= cooldown.Belly)
                {
                    damage += BellyDamage; cooldown.Belly = time + Interval;
                }
                // When every touching zone is still cooling down, the stored cooldown is left
                // unchanged.
                if (damage <= 0f) continue;
                cooldowns[enemy] = cooldown;
                enemy.data.healthHandler.TakeDamage(damage, Vector3.zero, owner, DamageType.Impact);
            }
            batch.Clear();
            // Pruning runs at most once per second. pruneAt starts at 0, so it runs on the first
            // step.
            if (time < pruneAt) return;
            pruneAt = time + 1f;
            foreach (var pair in cooldowns)
                if (!pair.Key || time >= Mathf.Max(pair.Value.Foot, pair.Value.Belly)) expired.Add(pair.Key);
            foreach (Unit enemy in expired) cooldowns.Remove(enemy);
            expired.Clear();
        }

        private bool OwnerAlive()
        {
            // The bare owner test uses Unity's overloaded bool to reject a destroyed unit before
            // any of its members are read.
            return owner && owner.isActiveAndEnabled && !owner.dead && owner.data != null &&
                !owner.data.Dead && owner.data.health > 0f;
        }

        private void Collect(Collider source, Collider other, Zone zone)
        {
            // Rejects non-solid colliders, colliders on the source's own rigidbody, and pairs that
            // physics ignores by layer or per pair, so polling only counts what could really
            // collide.
            if (!AnguirusCombat.IsSolid(other) || source.attachedRigidbody == other.attachedRigidbody ||
                Physics.GetIgnoreLayerCollision(source.gameObject.layer, other.gameObject.layer) ||
                Physics.GetIgnoreCollision(source, other)) return;
            Unit enemy = AnguirusCombat.ColliderOwner(other);
            if (!AnguirusCombat.LiveEnemy(owner, enemy)) return;
            Zone existing;
            // On first sight TryGetValue gives None, so the OR merges zones: Foot from a foot,
            // then Belly from the belly, gives Foot|Belly.
            contacts.TryGetValue(enemy, out existing);
            contacts[enemy] = existing | zone;
        }

        /// <summary>
        /// Builds a query shape matching the source collider in world space, widened by a skin.
        /// BoxCollider sources are handled directly; any other source is read as a CapsuleCollider.
        /// </summary>
        private void Poll(Collider source, Zone zone)
        {
            if (!AnguirusCombat.IsSolid(source)) return;
            BoxCollider box = source as BoxCollider;
            CapsuleCollider capsule = source as CapsuleCollider;
            Transform transform = source.transform;
            Vector3 scale = transform.lossyScale;
            // The sum of the collider's contact offset and the default contact offset, so shapes
            // within contact-generation range are caught even before they overlap.
            float skin = source.contactOffset + Physics.defaultContactOffset;
            Vector3 center = transform.TransformPoint(box ? box.center : capsule.center);
            Vector3 boxExtent = box ? Vector3.Scale(box.size * .5f, scale) + Vector3.one * skin : Vector3.zero;
            Vector3 axis = transform.forward;
            // The capsule axis is taken as local z: the radius scales by the larger of x and y,
            // and the height by z. Half is the distance from the center to each end-sphere center;
            // for example, height 4, scale 1 and radius 1 give half = 1.
            float radius = capsule ? capsule.radius * Mathf.Max(scale.x, scale.y) : 0f;
            float half = capsule ? Mathf.Max(0f, capsule.height * scale.z * .5f - radius) : 0f;
            int count;
            while (true)
            {
                count = box
                    ? Physics.OverlapBoxNonAlloc(center, boxExtent, overlaps, transform.rotation,
                        AnguirusCombat.PhysicalLayers, QueryTriggerInteraction.Ignore)
                    : Physics.OverlapCapsuleNonAlloc(center - axis * half, center + axis * half, radius + skin,
                        overlaps, AnguirusCombat.PhysicalLayers, QueryTriggerInteraction.Ignore);
                // A full buffer may mean results were cut off, so it doubles and queries again
                // (48, 96, … 768). At 768 it accepts whatever count comes back.
                if (count < overlaps.Length || overlaps.Length >= 768) break;
                Array.Resize(ref overlaps, overlaps.Length * 2);
            }
            for (int i = 0; i < count; ++i) Collect(source, overlaps[i], zone);
            // Clears the used slots so the buffer keeps no references to colliders between polls.
            Array.Clear(overlaps, 0, count);
        }

        /// <summary>
        /// Zeroing pollAt and pruneAt makes the next Step poll and prune at once.
        /// </summary>
        internal void Reset() { contacts.Clear(); cooldowns.Clear(); batch.Clear(); expired.Clear(); pollAt = pruneAt = 0f; }
    }
}
