/*
 * Grows a ground shockwave ring each physics step and deals 2000 energy damage once to each enemy
 * whose horizontal distance falls inside the band the ring swept that step, if the unit is
 * grounded. Each step searches the whole scene for units and finds the ground height with
 * owner.TerrainY; UnitSearches and GroundChecks count these calls. Each wave owns its material and
 * destroys it when the wave is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using Landfall.TABS;

namespace ShodaiGoji1954.ValdaLor
{
    public sealed class SeismicWaveBaseline : MonoBehaviour
    {
        public static int UnitSearches, GroundChecks;
        private const int Segments = 96;
        private ShodaiCreature owner;
        private Team team;
        private float radius, speed, range;
        private readonly HashSet<Unit> hit = new HashSet<Unit>();
        private LineRenderer ring;
        private Material material;

        public void Initialize(ShodaiCreature source)
        {
            owner = source;
            team = source.Unit.Team;
            speed = 5f * ShodaiPlugin.WobblerHeight; range = 100f * ShodaiPlugin.WobblerHeight;
            ring = gameObject.AddComponent<LineRenderer>();
            ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments;
            ring.widthMultiplier = .2f;
            // This material belongs to this instance only and is released in OnDestroy.
            material = new Material(Shader.Find("Sprites/Default"));
            ring.sharedMaterial = material;
            ring.startColor = ring.endColor = new Color(.68f, .53f, .33f, .65f);
        }

        void FixedUpdate()
        {
            if (!ShodaiCreature.Battle || owner == null) { Destroy(gameObject); return; }
            float previous = radius;
            radius = Mathf.Min(range, radius + speed * Time.fixedDeltaTime);
            UnitSearches++;
            foreach (Unit foe in Object.FindObjectsOfType<Unit>())
            {
                // Units already hit are skipped before any distance work.
                if (foe.Team == team || foe.dead || foe.data == null || foe.data.Dead || foe.data.health <= 0f || hit.Contains(foe)) continue;
                Vector3 position = foe.data.mainRig != null ? foe.data.mainRig.position : foe.transform.position;
                // Projecting onto the horizontal plane removes height, so an elevated unit is
                // measured by its ground distance.
                float distance = Vector3.ProjectOnPlane(position - transform.position, Vector3.up).magnitude;
                // The band includes both edges; the hit set keeps a unit on the shared edge of two
                // steps from being hit twice.
                if (distance < previous || distance > radius) continue;
                hit.Add(foe);
                if (IsGrounded(foe, position)) foe.data.healthHandler.TakeDamage(2000f, Vector3.up, owner.Unit, DamageType.Energy);
            }
            for (int i = 0; i < Segments; i++)
            {
                float angle = i * 2f * Mathf.PI / Segments;
                ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius));
            }
            if (radius >= range) Destroy(gameObject);
        }

        private bool IsGrounded(Unit target, Vector3 root)
        {
            GroundChecks++;
            float groundHeight;
            // Fails when TerrainY finds no ground or the root lies more than 0.25 below it.
            if (!owner.TerrainY(root, out groundHeight) || root.y < groundHeight - .25f) return false;
            foreach (Collider part in target.GetComponentsInChildren<Collider>())
                if (part.enabled && !part.isTrigger && Mathf.Abs(part.bounds.min.y - groundHeight) <= .25f) return true;
            return false;
        }
        private void OnDestroy() { if (material != null) Destroy(material); }
    }
}
