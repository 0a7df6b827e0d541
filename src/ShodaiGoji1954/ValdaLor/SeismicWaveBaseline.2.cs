/*
 * Runs the same crushing ground ring as SeismicWave, but without shared caches. Each instance
 * searches the whole scene for units on every fixed step and measures horizontal distance by
 * projection. It asks the owner's TerrainY for the ground height under each candidate. Each
 * instance creates its own material and destroys it when the wave is destroyed. UnitSearches and
 * GroundChecks count these costs.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace ShodaiGoji1954.ValdaLor
{
    public sealed class SeismicWaveBaseline : MonoBehaviour
    {
        private const int Segments = 96;
        public static int UnitSearches, GroundChecks;

        private ShodaiCreature owner;
        private Team team;
        private readonly HashSet<Unit> hit = new HashSet<Unit>();
        private float radius, speed, range;
        private LineRenderer ring;
        private Material material;

        public void Initialize(ShodaiCreature source)
        {
            owner = source;
            team = source.Unit.Team;
            speed = 5f * ShodaiPlugin.WobblerHeight;
            range = 100f * ShodaiPlugin.WobblerHeight;

            ring = gameObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments;
            ring.widthMultiplier = .2f;
            material = new Material(Shader.Find("Sprites/Default"));
            ring.sharedMaterial = material;
            ring.startColor = ring.endColor = new Color(.68f, .53f, .33f, .65f);
        }

        private void FixedUpdate()
        {
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }

            float previous = radius;
            radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);

            UnitSearches++;
            foreach (Unit unit in FindObjectsOfType<Unit>())
            {
                if (unit.Team == team || unit.dead || unit.data == null || unit.data.Dead || unit.data.health <= 0f
                    || hit.Contains(unit)) continue;
                Vector3 root = unit.data.mainRig != null ? unit.data.mainRig.position : unit.transform.position;
                float distance = Vector3.ProjectOnPlane(root - transform.position, Vector3.up).magnitude;
                // Same inclusive band as the shared version: a unit is taken when its distance
                // lies between last step's radius and this one.
                if (distance < previous || distance > radius) continue;
                hit.Add(unit);
                if (IsGrounded(unit, root)) unit.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Crush);
            }

            // Angles are recomputed and each point is set separately on every step.
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2 * Mathf.PI / Segments;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0, Mathf.Sin(angle) * radius));
            }
            if (radius >= range) Destroy(gameObject);
        }

        private bool IsGrounded(Unit target, Vector3 root)
        {
            GroundChecks++;
            float ground;
            // No terrain height, or a root more than .25 below it, means the unit is not grounded.
            if (!owner.TerrainY(root, out ground) || root.y < ground - .25f) return false;

            foreach (Collider c in target.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                // A solid collider whose bottom is within .25 of the terrain height marks the unit
                // as grounded.
                if (Mathf.Abs(c.bounds.min.y - ground) <= .25f) return true;
            }
            return false;
        }

        /// <summary>
        /// The material belongs to this instance alone, so it is freed here.
        /// </summary>
        private void OnDestroy() { if (material != null) Destroy(material); }
    }
}
